-- Defusing the bomb: the defuser stands still while it lasts.
local defusing = {}

function defusing.modifyInput(s, input)
  input.moveX = 0
  input.moveY = 0
end

return defusing
