-- The bully's baseball flies straight on and stops at the first foe it hits or at the arena's edge.
local baseball = {}

function baseball.onSpawn(a, args)
  a:setDirection(math.cos(a.rotation), math.sin(a.rotation))
end

function baseball.onHit(a, other, contact)
  a:effect("bloodsplat", other.x, other.y, a.rotation)
  a:kill()
end

function baseball.onBounds(a, hitX, hitY)
  a:kill()
end

return baseball
