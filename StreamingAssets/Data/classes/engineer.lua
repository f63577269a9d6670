-- The engineer: Primary fires a rocket that it steers for a moment; Secondary sets off its mines;
-- E sets up a fan whose wind blows foes away, and E again while the wind blows turns it round to
-- suck them in; Q lays a mine, at most tuning.engineer.mine.max at once. Cooldowns count down in ms.
local engineer = {}

local function left(f, key) return f.vars[key] or 0 end
local function ready(f, key) return left(f, key) <= 0 end
local function countDown(f, key)
  if left(f, key) > 0 then f.vars[key] = math.max(0, left(f, key) - TICK_MS) end
end

-- The wind stands in front of the engineer, its near end at the engineer's edge.
local function setFan(f)
  local angle = f:angleToPoint(f.aimX, f.aimY)
  local wind = f:spawn("wind", f.x, f.y, angle)
  local reach = f.width * 0.5 + wind.length * 0.5
  wind:setPosition(f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach)
end

local function fireRocket(f)
  local angle = f:angleToPoint(f.aimX, f.aimY)
  local reach = f.width * 0.5 + 10
  f:spawn("rocket", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
end

local function layMine(f)
  local mines = f:actors("mine")
  if #mines >= tuning.engineer.mine.max then mines[1]:call("explode") end
  f:spawn("mine", f.x, f.y, f.rotation)
end

function engineer.onAct(f)
  countDown(f, "rocket")
  countDown(f, "fan")
  countDown(f, "mine")
  if f.busy or not f.canAct then return end
  local t = tuning.engineer
  if f:isPress(Action.E) then
    local winds = f:actors("wind")
    if #winds > 0 then
      for _, w in ipairs(winds) do w.speed = -w.speed end
    elseif ready(f, "fan") then
      f.vars.fan = t.fan.cooldown
      setFan(f)
    end
  elseif f:isPress(Action.Q) then
    if ready(f, "mine") then
      f.vars.mine = t.mine.cooldown
      layMine(f)
    end
  elseif f:isPress(Action.SECONDARY) then
    for _, m in ipairs(f:actors("mine")) do m:call("explode") end
  elseif f:isHeld(Action.PRIMARY) and ready(f, "rocket") then
    f.vars.rocket = t.rocket.cooldown
    fireRocket(f)
  end
end

function engineer.hud(f)
  local t = tuning.engineer
  return {
    rocket = 1 - left(f, "rocket") / t.rocket.cooldown,
    fan = 1 - left(f, "fan") / t.fan.cooldown,
    mine = 1 - left(f, "mine") / t.mine.cooldown,
    mines = "Mines " .. #f:actors("mine") .. "/" .. t.mine.max,
  }
end

return engineer
