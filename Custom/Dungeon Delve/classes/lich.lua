-- The Lich of the sanctum: throws fire, and faster once it is below half its health.
local lich = {}

local COOLDOWN, ENRAGED_COOLDOWN, CAST = 50, 25, 12

lich.actions = {
  bolt = {
    start = function(f, s)
      f.vars.cooldown = f.vars.enraged and ENRAGED_COOLDOWN or COOLDOWN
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

function lich.onAct(f)
  if not f.vars.enraged and f.healthPercent < 0.5 then
    f.vars.enraged = true
    f.runSpeed = f.runSpeed * 1.5
    f:label("Enraged", 1, 0.3, 0.2)
  end
  local cd = f.vars.cooldown or 0
  if cd > 0 then f.vars.cooldown = cd - 1 end
  if f.busy or not f.canAct then return end
  if f:isHeld(Action.PRIMARY) and cd <= 0 then f:perform("bolt") end
end

return lich
