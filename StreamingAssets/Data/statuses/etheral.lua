-- Spawn protection: the fighter cannot be hurt while it lasts.
local etheral = {}

function etheral.onTick(s)
  local f = s.target
  if f ~= nil then f:invulnerableThisTick() end
end

return etheral
