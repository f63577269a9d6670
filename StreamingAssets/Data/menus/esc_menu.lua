-- The menu Esc opens in a match. `game` is the game's own API (GameLua).
local menu = {}

function menu.visible(self, id)
  -- Back to room acts offline only.
  if id == "room" then return game:sessionKind() ~= "Online" end
  return true
end

function menu.onClick(self, id)
  if id == "resume" then game:closeMenu()
  elseif id == "controls" then game:openControls()
  elseif id == "audio" then game:openAudio()
  elseif id == "debug" then game:openDebug()
  elseif id == "room" then game:backToRoom()
  elseif id == "lobby" then game:openMenu("confirm_leave")
  end
end

return menu
