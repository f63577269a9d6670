-- The Colossus keeps to its pit in the ruins and hurls fire at whatever comes near it.
local colossus = {}

local RANGE, COOLDOWN = 300, 50

colossus.actions = {
  shoot = function(f)
    local angle = f:angleToPoint(f.aimX, f.aimY)
    local reach = f.width * 0.5 + 10
    f:spawn("fireball", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
  end,
}

function colossus.onAct(f)
  local cd = f.vars.cooldown or 0
  if cd > 0 then f.vars.cooldown = cd - 1 end
  if f.busy or not f.canAct then return end
  if f:isHeld(Action.PRIMARY) and cd <= 0 then
    f.vars.cooldown = COOLDOWN
    f:perform("shoot")
  end
end

function colossus.brain(f)
  local best, bestD
  for _, e in ipairs(world.entitiesInRadius(f.x, f.y, RANGE, "fighter")) do
    if e.isFighter and not e.dead and e.team ~= f.team and not e.nonCombatant then
      local d = f:distanceTo(e)
      if bestD == nil or d < bestD then best, bestD = e, d end
    end
  end
  if best == nil then return {} end
  return { action = Action.PRIMARY, aimX = best.x, aimY = best.y }
end

return colossus
