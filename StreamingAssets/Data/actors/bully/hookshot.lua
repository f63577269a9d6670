-- The bully's hookshot flies straight on; the first foe it catches is dragged in to stand in
-- front of the bully, and it stops there or at the arena's edge.
local hookshot = {}
local hits = require("creatorhits")

function hookshot.onSpawn(a, args)
  a:setDirection(math.cos(a.rotation), math.sin(a.rotation))
end

function hookshot.onHit(a, other, contact)
  hits(a, other)
  local owner = a.owner
  if owner ~= nil and other.isFighter then
    local dx, dy = other.x - owner.x, other.y - owner.y
    local d = math.sqrt(dx * dx + dy * dy)
    local keep = (owner.width + other.width) * 0.5 + 4
    if d > keep then other:move(-dx / d * (d - keep), -dy / d * (d - keep)) end
  end
  a:kill()
end

function hookshot.onBounds(a, hitX, hitY)
  a.vars.wall = true
  a:kill()
end

return hookshot
