-- What the Dungeon Delve's fighters share: Primary throws one blow, o.actor spawned just in front of
-- the fighter o.wait ticks after the press, and the next may come o.cooldown ticks after the press.
-- o: actor, gap (beyond the fighter's edge), wait, cooldown (ticks, or a function of the fighter),
-- sound (optional), hud (true: a ready meter).
local blows = {}

function blows.class(o)
  local class = {}

  local function cooldown(f)
    if type(o.cooldown) == "function" then return o.cooldown(f) end
    return o.cooldown
  end

  class.actions = {
    blow = {
      start = function(f, s)
        f.vars.cooldown = cooldown(f)
        return "windup"
      end,
      windup = function(f, s, ticks)
        if ticks < o.wait then return end
        local angle = f:angleToPoint(f.aimX, f.aimY)
        local reach = f.width * 0.5 + o.gap
        f:spawn(o.actor, f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
        if o.sound then f:sound(o.sound) end
        return DONE
      end,
    },
  }

  function class.onAct(f)
    local cd = f.vars.cooldown or 0
    if cd > 0 then f.vars.cooldown = cd - 1 end
    if f.busy or not f.canAct then return end
    if f:isHeld(Action.PRIMARY) and cd <= 0 then f:perform("blow") end
  end

  if o.hud then
    function class.hud(f)
      return { ready = 1 - (f.vars.cooldown or 0) / o.cooldown }
    end
  end

  return class
end

return blows
