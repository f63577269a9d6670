-- The mage: Primary throws a fireball where she aims.
local mage = {}

local COOLDOWN, CAST = 32, 8

mage.actions = {
  fireball = {
    start = function(f, s)
      f.vars.cooldown = COOLDOWN
      return "cast"
    end,
    cast = function(f, s, ticks)
      if ticks < CAST then return end
      local angle = f:angleToPoint(f.aimX, f.aimY)
      local reach = f.width * 0.5 + 10
      f:spawn("fireball", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
      f:sound("fireball")
      return DONE
    end,
  },
}

function mage.onAct(f)
  local cd = f.vars.cooldown or 0
  if cd > 0 then f.vars.cooldown = cd - 1 end
  if f.busy or not f.canAct then return end
  if f:isHeld(Action.PRIMARY) and cd <= 0 then f:perform("fireball") end
end

function mage.hud(f)
  return { ready = 1 - (f.vars.cooldown or 0) / COOLDOWN }
end

return mage
