-- The bat is a short-lived swing in front of the bully; it hits each foe in it once.
local bat = {}

function bat.onHit(a, other, contact)
  a:effect("bloodsplat", other.x, other.y, a.rotation)
end

return bat
