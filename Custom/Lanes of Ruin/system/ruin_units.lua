-- What the Lanes of Ruin's units share: the ones that march down their lane and the ones that keep to
-- their place. Each class file hands over its numbers.
local units = {}

-- The nearest living foe within range of f, and how far it is.
local function nearestFoe(f, range)
  local best, bestD
  for _, e in ipairs(world.entitiesInRadius(f.x, f.y, range, "fighter")) do
    if e.isFighter and not e.dead and e.team ~= f.team and not e.nonCombatant then
      local d = f:distanceTo(e)
      if bestD == nil or d < bestD then best, bestD = e, d end
    end
  end
  return best, bestD
end

-- Spawns the actor just in front of f, the way it aims, gap beyond its edge.
local function spawnAhead(f, actor, gap)
  local angle = f:angleToPoint(f.aimX, f.aimY)
  local reach = f.width * 0.5 + gap
  f:spawn(actor, f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
end

local function tickCooldown(f)
  local cd = f.vars.cooldown or 0
  if cd > 0 then f.vars.cooldown = cd - 1 end
  return cd
end

-- A unit that marches down its lane (the path the mode gives it) and strikes the first foe in sight
-- once it is within reach: Primary spawns o.actor wind_up ticks after the press.
-- o: actor, sight, reach, cooldown, wind_up.
function units.marcher(o)
  local class = {}

  class.actions = {
    strike = {
      start = function(f, s)
        f.vars.cooldown = o.cooldown
        return "windup"
      end,
      windup = function(f, s, ticks)
        if ticks < o.wind_up then return end
        spawnAhead(f, o.actor, 12)
        return DONE
      end,
    },
  }

  function class.onAct(f)
    local cd = tickCooldown(f)
    if f.busy or not f.canAct then return end
    if f:isHeld(Action.PRIMARY) and cd <= 0 then f:perform("strike") end
  end

  function class.brain(f)
    local target, d = nearestFoe(f, o.sight)
    if target ~= nil then
      local dx, dy = target.x - f.x, target.y - f.y
      if d > o.reach + target.width * 0.5 then return { moveX = dx / d, moveY = dy / d, aimX = target.x, aimY = target.y } end
      return { action = Action.PRIMARY, aimX = target.x, aimY = target.y }
    end
    local points = f.vars.path
    if points == nil then return {} end
    local at = f.vars.at or 1
    local p = points[at]
    if p == nil then return {} end
    local dx, dy = p.x - f.x, p.y - f.y
    local len = math.sqrt(dx * dx + dy * dy)
    if len < 60 then f.vars.at = at + 1; return {} end
    return { moveX = dx / len, moveY = dy / len, aimX = p.x, aimY = p.y }
  end

  return class
end

-- A unit that keeps to its place and throws fire at the nearest foe in range, every cooldown ticks.
-- o: range, cooldown.
function units.guard(o)
  local class = {}

  class.actions = {
    shoot = function(f)
      spawnAhead(f, "fireball", 10)
    end,
  }

  function class.onAct(f)
    local cd = tickCooldown(f)
    if f.busy or not f.canAct then return end
    if f:isHeld(Action.PRIMARY) and cd <= 0 then
      f.vars.cooldown = o.cooldown
      f:perform("shoot")
    end
  end

  function class.brain(f)
    local best = nearestFoe(f, o.range)
    if best == nil then return {} end
    return { action = Action.PRIMARY, aimX = best.x, aimY = best.y }
  end

  return class
end

return units
