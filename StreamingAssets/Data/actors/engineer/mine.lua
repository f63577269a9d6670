-- A mine lies where the engineer set it down. Armed after arm_time ticks, it goes off on the
-- first foe that steps on it, or when its engineer sets it off: it swells to blast_size for two
-- ticks, hitting every foe it then covers, and is gone.
local mine = {}

function mine.onSpawn(a, args)
  a.vars.armIn = tuning.mine.arm_time
end

function mine.explode(a)
  if a.dead or a.vars.blast then return end
  a.vars.armIn = 0
  a.vars.blast = 2
  a.sizeMultiplier = a.sizeMultiplier * tuning.mine.blast_size
  a:refreshHitBox()
  a:effect("bloodsplat", a.x, a.y, 0, tuning.mine.blast_size)
end

function mine.onTick(a)
  local v = a.vars
  if v.armIn > 0 then v.armIn = v.armIn - 1 end
  if v.blast then
    v.blast = v.blast - 1
    if v.blast <= 0 then a:kill() end
  end
end

function mine.allowHit(a, other, contact)
  return a.vars.armIn <= 0
end

function mine.onHit(a, other, contact)
  mine.explode(a)
end

return mine
