-- Gear a cleared chamber leaves: the first hero to step on it carries it.
local gear = {}

function gear.onOverlap(a, other, contact)
  if a.dead or not other.isFighter or other.npc then return end
  local bag = other.vars.bag or {}
  bag[#bag + 1] = { name = "Crypt Mail" }
  other.vars.bag = bag
  if world.mode ~= nil then world.mode:setUi(other, "gear", "1: Crypt Mail (+100 health, +25% damage)") end
  a:kill()
end

return gear
