-- A rocket flies where it was aimed. For its leash time the engineer aims from it and it turns
-- towards that aim; then it flies straight on. It bursts on the first foe it hits or at the edge.
local rocket = {}

local function release(a)
  if not a.vars.steered then return end
  a.vars.steered = false
  a.followRate = 0
  local owner = a.owner
  if owner ~= nil then owner:aimFrom(nil) end
end

function rocket.onSpawn(a, args)
  a:setDirection(math.cos(a.rotation), math.sin(a.rotation))
  a.followRate = tuning.engineer.rocket.turn_rate
  a.vars.steered = true
  local owner = a.owner
  if owner ~= nil then owner:aimFrom(a) end
end

function rocket.onTick(a)
  if a.totalTime - a.time >= tuning.engineer.rocket.leash_time then release(a) end
end

function rocket.onHit(a, other, contact)
  a:effect("bloodsplat", other.x, other.y, a.rotation)
  a:kill()
end

function rocket.onBounds(a, hitX, hitY)
  a:kill()
end

function rocket.onDeath(a)
  release(a)
end

return rocket
