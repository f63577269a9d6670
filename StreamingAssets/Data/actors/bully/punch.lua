-- A punch is a short-lived blow in front of the bully; it hits each foe in it once.
local punch = {}

function punch.onHit(a, other, contact)
  a:effect("bloodsplat", other.x, other.y, a.rotation)
end

return punch
