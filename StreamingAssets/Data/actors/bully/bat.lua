-- The bat is a short-lived swing in front of the bully; it hits each foe in it once.
local bat = {}
local hits = require("creatorhits")

function bat.onHit(a, other, contact)
  hits(a, other)
  a:effect("bloodsplat", other.x, other.y, a.rotation)
end

return bat
