-- The bully: Primary swings the bat in front of it. Holding E winds up the baseball, and
-- letting go hits it where it aims, the harder the longer it charged. Mobility throws the
-- hookshot, which drags the foe it catches in. Cooldowns count down in ms, the charge in ticks.
local bully = {}

local function cooldown(f) return f.vars.cooldown or 0 end
local function ballCooldown(f) return f.vars.ballCooldown or 0 end
local function hookCooldown(f) return f.vars.hookCooldown or 0 end

bully.actions = {
  bat = {
    start = function(f, s)
      f.vars.cooldown = tuning.bully.bat.cooldown
      return "windup"
    end,
    windup = function(f, s, ticks)
      if ticks < tuning.bully.bat.wind_up then return end
      local angle = f:angleToPoint(f.aimX, f.aimY)
      local reach = f.width * 0.5 + tuning.bully.bat.reach * 0.5
      f:spawn("bat", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
      f:sound("punch")
      return DONE
    end,
  },
}

-- The baseball leaves at half its speed and damage uncharged, and at all of them fully charged.
local function hitBall(f, v)
  local power = 0.5 + 0.5 * math.min(1, v.ballCharge / tuning.bully.baseball.charge_time)
  v.ballCharge = nil
  v.ballCooldown = tuning.bully.baseball.cooldown
  local angle = f:angleToPoint(f.aimX, f.aimY)
  local reach = f.width * 0.5 + 10
  local ball = f:spawn("baseball", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
  ball.speed = ball.speed * power
  ball.damage = ball.damage * power
end

local function throwHook(f, v)
  v.hookCooldown = tuning.bully.hookshot.cooldown
  local angle = f:angleToPoint(f.aimX, f.aimY)
  local reach = f.width * 0.5 + 10
  f:spawn("hookshot", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
end

function bully.onAct(f)
  local v = f.vars
  if cooldown(f) > 0 then v.cooldown = math.max(0, cooldown(f) - TICK_MS) end
  if ballCooldown(f) > 0 then v.ballCooldown = math.max(0, ballCooldown(f) - TICK_MS) end
  if hookCooldown(f) > 0 then v.hookCooldown = math.max(0, hookCooldown(f) - TICK_MS) end
  if f.busy or not f.canAct then v.ballCharge = nil return end
  if v.ballCharge then
    if not f:isHeld(Action.E) then hitBall(f, v)
    elseif v.ballCharge < tuning.bully.baseball.charge_time then
      v.ballCharge = v.ballCharge + (f.ult and 1.5 or 1)
    end
  elseif f:isHeld(Action.E) and ballCooldown(f) <= 0 then v.ballCharge = 0
  elseif f:isPress(Action.MOBILITY) and hookCooldown(f) <= 0 then throwHook(f, v)
  elseif f:isHeld(Action.PRIMARY) and cooldown(f) <= 0 then f:perform("bat") end
end

function bully.hud(f)
  local v = f.vars
  return {
    ready = 1 - cooldown(f) / tuning.bully.bat.cooldown,
    ball = v.ballCharge and math.min(1, v.ballCharge / tuning.bully.baseball.charge_time)
      or 1 - ballCooldown(f) / tuning.bully.baseball.cooldown,
    hook = 1 - hookCooldown(f) / tuning.bully.hookshot.cooldown,
  }
end

return bully
