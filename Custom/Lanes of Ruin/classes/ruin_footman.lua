-- A footman marches down its lane (the path the mode gives it) and strikes the first foe in reach.
local footman = {}

local SIGHT, REACH, COOLDOWN, WIND_UP = 220, 50, 45, 8

local function foe(f)
  local best, bestD
  for _, e in ipairs(world.entitiesInRadius(f.x, f.y, SIGHT, "fighter")) do
    if e.isFighter and not e.dead and e.team ~= f.team and not e.nonCombatant then
      local d = f:distanceTo(e)
      if bestD == nil or d < bestD then best, bestD = e, d end
    end
  end
  return best, bestD
end

footman.actions = {
  strike = {
    start = function(f, s)
      f.vars.cooldown = COOLDOWN
      return "windup"
    end,
    windup = function(f, s, ticks)
      if ticks < WIND_UP then return end
      local angle = f:angleToPoint(f.aimX, f.aimY)
      local reach = f.width * 0.5 + 12
      f:spawn("bat", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
      return DONE
    end,
  },
}

function footman.onAct(f)
  local cd = f.vars.cooldown or 0
  if cd > 0 then f.vars.cooldown = cd - 1 end
  if f.busy or not f.canAct then return end
  if f:isHeld(Action.PRIMARY) and cd <= 0 then f:perform("strike") end
end

function footman.brain(f)
  local target, d = foe(f)
  if target ~= nil then
    local dx, dy = target.x - f.x, target.y - f.y
    if d > REACH + target.width * 0.5 then return { moveX = dx / d, moveY = dy / d, aimX = target.x, aimY = target.y } end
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

return footman
