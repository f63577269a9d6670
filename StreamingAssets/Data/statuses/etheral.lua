-- Spawn protection: the fighter cannot be hurt and shows faded while it lasts.
local etheral = {}

function etheral.onTick(s)
  local f = s.target
  if f == nil then return end
  f:invulnerableThisTick()
  f.visualAlpha = 0.5
end

function etheral.onExpire(s)
  local f = s.target
  if f ~= nil then f.visualAlpha = 1 end
end

return etheral
