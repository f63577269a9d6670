-- Spawn protection: the fighter cannot be hurt while it lasts, and no longer.
local etheral = {}

function etheral.onApply(s)
  if s.target ~= nil then s.target.invulnerable = true end
end

function etheral.onExpire(s)
  if s.target ~= nil then s.target.invulnerable = false end
end

return etheral
