-- A ghoul of the crypt: claws what is in front of it.
local ghoul = {}

local COOLDOWN, WIND_UP = 40, 10

ghoul.actions = {
  claw = {
    start = function(f, s)
      f.vars.cooldown = COOLDOWN
      return "windup"
    end,
    windup = function(f, s, ticks)
      if ticks < WIND_UP then return end
      local angle = f:angleToPoint(f.aimX, f.aimY)
      local reach = f.width * 0.5 + 14
      f:spawn("bat", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
      return DONE
    end,
  },
}

function ghoul.onAct(f)
  local cd = f.vars.cooldown or 0
  if cd > 0 then f.vars.cooldown = cd - 1 end
  if f.busy or not f.canAct then return end
  if f:isHeld(Action.PRIMARY) and cd <= 0 then f:perform("claw") end
end

return ghoul
