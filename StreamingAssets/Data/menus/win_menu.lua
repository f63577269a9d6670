local menu = {}

function menu.onClick(self, id)
  if id == "again" then game:playAgain()
  elseif id == "lobby" then game:goToLobby()
  end
end

return menu
