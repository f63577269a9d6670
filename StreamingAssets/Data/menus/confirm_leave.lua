local menu = {}

function menu.onClick(self, id)
  if id == "leave" then game:goToLobby()
  else game:openMenu("esc_menu")
  end
end

return menu
