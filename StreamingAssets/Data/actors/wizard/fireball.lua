-- A fireball flies straight on and burns out on the first foe it hits or at the arena's edge.
local fireball = {}
local hits = require("creatorhits")

function fireball.onSpawn(a, args)
  a:setDirection(math.cos(a.rotation), math.sin(a.rotation))
end

function fireball.onHit(a, other, contact)
  hits(a, other)
  a:effect("bloodsplat", other.x, other.y, a.rotation)
  a:kill()
end

function fireball.onBounds(a, hitX, hitY)
  a:kill()
end

return fireball
