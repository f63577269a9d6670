-- The knight: Primary swings the sword in front of him.
local knight = {}

local COOLDOWN, WIND_UP, REACH = 26, 6, 34

knight.actions = {
  swing = {
    start = function(f, s)
      f.vars.cooldown = COOLDOWN
      return "windup"
    end,
    windup = function(f, s, ticks)
      if ticks < WIND_UP then return end
      local angle = f:angleToPoint(f.aimX, f.aimY)
      local reach = f.width * 0.5 + REACH * 0.5
      f:spawn("bat", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
      f:sound("punch")
      return DONE
    end,
  },
}

function knight.onAct(f)
  local cd = f.vars.cooldown or 0
  if cd > 0 then f.vars.cooldown = cd - 1 end
  if f.busy or not f.canAct then return end
  if f:isHeld(Action.PRIMARY) and cd <= 0 then f:perform("swing") end
end

function knight.hud(f)
  return { ready = 1 - (f.vars.cooldown or 0) / COOLDOWN }
end

return knight
