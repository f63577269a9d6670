-- Burning: the fighter loses the status's value in health each second while it lasts.
local burn = {}

function burn.onTick(s)
  local f, by = s.target, s.source
  if f ~= nil and s.time % TICKS_PER_SECOND == 0 then
    f:takeDamage(s.value, by ~= nil and by.team or 0, 0, 1, by ~= nil and by.id or 0)
  end
end

return burn
