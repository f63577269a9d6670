-- Riding: the fighter runs at the mount's speed until it is hit or acts.
local mounted = {}

function mounted.onTick(s)
  local f = s.target
  if f == nil then return end
  if f.action == Action.PRIMARY or f.action == Action.SECONDARY or f.hitTick == world.tick then
    f:removeStatus("mounted")
    return
  end
  f:scaleSpeed(tuning.mount.speed_multiplier)
end

return mounted
