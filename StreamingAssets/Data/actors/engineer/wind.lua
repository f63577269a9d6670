-- The fan's wind: a strip in front of the engineer that blows the foes in it along its length,
-- speed px a tick; a speed below zero sucks them back towards the fan.
local wind = {}

function wind.onOverlap(a, other, contact)
  if other.isFighter and contact.isFoe then
    other:move(a.facingX * a.speed, a.facingY * a.speed)
  end
end

return wind
