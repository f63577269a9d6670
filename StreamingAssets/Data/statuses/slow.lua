-- Slowed: the fighter walks slower by the status's value (0.35 is 35% slower) while it lasts.
local slow = {}

function slow.onTick(s)
  if s.target ~= nil then s.target:scaleSpeed(1 - s.value) end
end

return slow
