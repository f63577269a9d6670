-- The bully: Primary throws a punch in front of it.
local bully = {}

local function cooldown(f) return f.vars.cooldown or 0 end

bully.actions = {
  punch = {
    start = function(f, s)
      f.vars.cooldown = tuning.bully.punch.cooldown
      return "windup"
    end,
    windup = function(f, s, ticks)
      if ticks < tuning.bully.punch.wind_up then return end
      local angle = f:angleToPoint(f.aimX, f.aimY)
      local reach = f.width * 0.5 + tuning.bully.punch.reach * 0.5
      f:spawn("punch", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
      f:sound("punch")
      return DONE
    end,
  },
}

function bully.onAct(f)
  if cooldown(f) > 0 then f.vars.cooldown = cooldown(f) - 1 end
  if f.busy or not f.canAct then return end
  if f:isHeld(Action.PRIMARY) and cooldown(f) <= 0 then f:perform("punch") end
end

function bully.hud(f)
  return { ready = 1 - cooldown(f) / tuning.bully.punch.cooldown }
end

return bully
