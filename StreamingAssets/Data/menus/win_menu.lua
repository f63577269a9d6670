local menu = {}

-- Play again is shown to those whose click starts one: offline, and the online host.
function menu.visible(self, id)
  if id == "again" then return game:isHost() end
  return true
end

function menu.onClick(self, id)
  if id == "again" then game:playAgain()
  elseif id == "lobby" then game:goToLobby()
  end
end

return menu
