-- Stunned: the fighter's current action is cut short and it can neither move nor act.
local stun = {}

function stun.onApply(s)
  local f = s.target
  if f ~= nil then f:interrupt() end
end

function stun.modifyInput(s, input)
  input.moveX = 0
  input.moveY = 0
  input.action = Action.NONE
end

return stun
