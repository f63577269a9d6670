-- Planting the bomb: the planter stands still while it lasts.
local planting = {}

function planting.modifyInput(s, input)
  input.moveX = 0
  input.moveY = 0
end

return planting
