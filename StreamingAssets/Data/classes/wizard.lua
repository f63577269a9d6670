-- The wizard: Primary throws a fireball where it aims; Secondary blinks it a short way towards
-- its aim. Cooldowns count down in ms.
local wizard = {}
local T = tuning.wizard

local function cooldown(f) return f.vars.cooldown or 0 end
local function blinkCooldown(f) return f.vars.blinkCooldown or 0 end

local function blink(f)
  f.vars.blinkCooldown = T.blink.cooldown
  local angle = f:angleToPoint(f.aimX, f.aimY)
  local d = math.min(T.blink.distance, f:distanceToPoint(f.aimX, f.aimY))
  f:setPosition(f.x + math.cos(angle) * d, f.y + math.sin(angle) * d)
end

wizard.actions = {
  fireball = {
    start = function(f, s)
      f.vars.cooldown = T.fireball.cooldown
      return "cast"
    end,
    cast = function(f, s, ticks)
      if ticks < T.fireball.cast_time then return end
      local angle = f:angleToPoint(f.aimX, f.aimY)
      local reach = f.width * 0.5 + 10
      f:spawn("fireball", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
      f:sound("fireball")
      return DONE
    end,
  },
}

function wizard.onAct(f)
  if cooldown(f) > 0 then f.vars.cooldown = math.max(0, cooldown(f) - TICK_MS) end
  if blinkCooldown(f) > 0 then f.vars.blinkCooldown = math.max(0, blinkCooldown(f) - TICK_MS) end
  if f.busy or not f.canAct then return end
  if f:isPress(Action.SECONDARY) and blinkCooldown(f) <= 0 then blink(f)
  elseif f:isHeld(Action.PRIMARY) and cooldown(f) <= 0 then f:perform("fireball") end
end

function wizard.hud(f)
  return {
    ready = 1 - cooldown(f) / T.fireball.cooldown,
    blink = 1 - blinkCooldown(f) / T.blink.cooldown,
  }
end

return wizard
