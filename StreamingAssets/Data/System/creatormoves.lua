-- Plays the moves a fighter made in the Fighter Editor has: its class script hands them over as tables
-- (StreamingAssets/Creator/moves.json names the steps, the hits and their numbers, already in game units:
-- times in ticks, sizes and walk speeds as fractions, distances in pixels).
--   class(id, spec)        a fighter of its own
--   extend(id, base, spec) a fighter on a game fighter's module: its moves take their buttons, spec.remove turns some off
-- A move swings on the press; held on after it, its finisher charges and goes off when let go (a charge trigger
-- instead waits for the let-go, stronger the longer it was held);
-- spec.bars are the meters moves spend (an empty one stuns for empty_stun ticks); a thrown "pickup" look must be
-- walked over before the move throws again; one that pulls at a wall (or is waited for) holds the move while it
-- flies, and one that hits the arena's edge pulls him there; a block refuses hits (a front block only those from
-- the front) and sends shots back in its first ticks, as a deflecting swing does; a buff step grows and strengthens
-- him for its time (armour gives back a share of what he loses, life steal heals a share of what he deals).
local kit = {}

local BUTTONS = {
  primary = Action.PRIMARY, secondary = Action.SECONDARY, e = Action.E, r = Action.R, q = Action.Q,
  mobility = Action.MOBILITY, ultimate = Action.ULTIMATE,
}

-- The actor a projectile's look flies as.
local LOOKS = { ball = "baseball", hook = "hookshot" }

-- Damage and knockback go to the actor's own numbers; the rest ride in its vars for System/creatorhits.lua.
local function hitsOf(step)
  local damage, force, rest = 0, 0, {}
  for _, h in ipairs(step.hits or {}) do
    if h.kind == "damage" then damage = damage + (h.amount or 0) end
    if h.kind == "knockback" and not h.toward then force = force + (h.strength or 0) end
    if h.kind == "stun" then rest.stun = h.time end
    if h.kind == "slow" then rest.slow, rest.slowTime = h.amount, h.time end
    if h.kind == "burn" then rest.burn, rest.burnTime = h.amount, h.time end
  end
  return damage, force, rest
end

local function shaped(f, s, a, step, damage, force, rest)
  a.damage = damage * (s.power or 1)
  a.force = force * (s.power or 1) * (f.vars.buff_force or 1)
  for k, v in pairs(rest) do a.vars[k] = v end
  if (f.vars.buff_lifesteal or 0) > 0 then a.vars.lifesteal = f.vars.buff_lifesteal end
  if step.size and step.size > 0 then
    a.sizeMultiplier = a.sizeMultiplier * step.size
    a:refreshHitBox()
  end
end

local function unbuff(f)
  local v = f.vars
  f.sizeMultiplier = f.sizeMultiplier / (v.buff_grow or 1)
  f.damageMultiplier = f.damageMultiplier / (v.buff_damage or 1)
  f.visualScale = 1
  f:refreshHitBox()
  f.ult = false
  v.buff_time, v.buff_grow, v.buff_damage, v.buff_force, v.buff_speed, v.buff_armor, v.buff_lifesteal = 0
end

local function buff(f, step, move)
  local v = f.vars
  if (v.buff_time or 0) > 0 then unbuff(f) end
  v.buff_time, v.buff_total, v.buff_drain = step.time, step.time, step.ult_drain
  v.buff_grow, v.buff_damage, v.buff_force, v.buff_speed = 1 + step.size, 1 + step.damage, 1 + step.force, 1 + step.speed
  v.buff_armor, v.buff_lifesteal = step.armor, step.lifesteal
  f.sizeMultiplier = f.sizeMultiplier * v.buff_grow
  f.damageMultiplier = f.damageMultiplier * v.buff_damage
  f.visualScale = v.buff_grow
  f:refreshHitBox()
  f.ult = move.button == "ultimate"
  if f.ult and not step.ult_drain then f.energy = 0 end
end

-- Spends from the move's bar; false when that ran it dry (which stuns when the bar says so).
local function spend(f, bars, move, amount)
  local b = bars[move.bar]
  if b == nil or amount <= 0 then return true end
  local left = (f.vars["bar_" .. b.id] or 0) - amount
  f.vars["bar_" .. b.id] = math.max(0, left)
  f.vars["barwait_" .. b.id] = math.max(1, b.delay)
  if left > 0 then return true end
  if b.empty_stun > 0 then f:applyStatus("stun", b.empty_stun) end
  return false
end

-- A foe's shot that can be sent back flies back the way it came, as his.
local function sendBack(f, shot)
  if not shot.isActor or not shot.reflectable or shot.reflected or not f:isFoe(shot) then return end
  shot:setDirection(-shot.dirX, -shot.dirY)
  shot:setRotation(shot.rotation + math.pi)
  shot:setOwner(f)
  shot:setTeam(f.team)
  shot.reflected = true
end

-- A step starts: what it puts in the world, and how many ticks it lasts.
local function begin(f, s, step)
  local angle = f:angleToPoint(f.aimX, f.aimY)
  s.angle = angle
  s.lunge = 0
  local damage, force, rest = hitsOf(step)
  if step.kind == "melee" then
    local reach = step.shape == "around" and 0 or f.width * 0.5 + step.reach * 0.5
    local a = f:spawn("bat", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
    shaped(f, s, a, step, damage, force, rest)
    if step.shape == "around" then
      a.sizeMultiplier = a.sizeMultiplier * (f.width + step.reach * 2) / math.max(1, a.width)
      a:refreshHitBox()
    end
    a.time = math.max(1, step.time)
    s.bat = a
    s.lunge = (step.lunge or 0) / math.max(1, step.time)
    f:sound("punch")
    return step.time
  elseif step.kind == "projectile" then
    local n = math.max(1, step.count or 1)
    for i = 1, n do
      local turn = angle + (i - (n + 1) * 0.5) * 0.2
      local a = f:spawn(LOOKS[step.look] or step.look, f.x + math.cos(turn) * (f.width * 0.5 + 10), f.y + math.sin(turn) * (f.width * 0.5 + 10), turn)
      shaped(f, s, a, step, damage, force, rest)
      a.speed = step.speed
      a.time = math.max(1, math.floor(step.range / math.max(1, step.speed)))
      if i == 1 then
        s.shot = a
        -- What must be picked up again: the look it flew as, and where it was last seen.
        if step.after == "pickup" then
          f.vars["out_" .. s.move.id], f.vars["lieX_" .. s.move.id], f.vars["lieY_" .. s.move.id] = a.defId, a.x, a.y
        end
      end
    end
    f:sound(step.look)
    return 1
  elseif step.kind == "buff" then
    buff(f, step, s.move)
    return 1
  elseif step.kind == "repeat" then
    return math.max(1, step.gap)
  end
  return step.time or 1
end

-- One tick of a running step; true while it goes on.
local function during(f, s, step, ticks, length)
  if step.kind == "block" then
    if step.hold and not f:isHeld(BUTTONS[s.move.button]) then return false end
    f.vars.block_at, f.vars.block_angle, f.vars.block_reflect = world.tick, step.front and s.angle or nil, ticks <= step.reflect
  elseif step.kind == "melee" then
    if step.deflect then
      for _, e in ipairs(world:entitiesInRadius(s.bat.x, s.bat.y, s.bat.width * 0.5 + 10)) do sendBack(f, e) end
    end
    if s.lunge > 0 then
      local dx, dy = math.cos(s.angle) * s.lunge, math.sin(s.angle) * s.lunge
      f:move(dx, dy)
      for _, a in ipairs(f:actors("bat")) do a:move(dx, dy) end
    end
  elseif step.kind == "projectile" and s.shot ~= nil then
    -- Waited for, or pulling him to the wall it hits: the step lasts while it flies.
    if (step.wait or step.on_wall == "pull") and not s.shot.dead then return true end
    if step.on_wall == "pull" and s.shot.vars.wall then
      f:setPosition(s.shot.x - math.cos(s.angle) * f.width * 0.5, s.shot.y - math.sin(s.angle) * f.width * 0.5)
    end
    s.shot = nil
  end
  return ticks < length
end

-- A sheet fighter shows the part's row, playing its frames across the move (4 ticks a frame).
local function pose(f, s, row, frames)
  s.shown = (s.shown or 0) + 1
  f:setFrame(math.floor(s.shown / 4) % math.max(1, frames or 1), row or 0)
end

-- Whether the move's button has stayed down since the press: a finisher charges on that.
local function holding(f, s)
  if s.from ~= nil and not f:isHeld(BUTTONS[s.move.button]) then s.from = nil end
  return s.from ~= nil
end

-- While he blocks (this tick or the last), hits are refused: only those from the front for a front block; in its
-- first ticks a block sends shots back.
local function allowHit(f, other)
  local v = f.vars
  if (v.block_at or -2) < world.tick - 1 then return true end
  if v.block_angle and math.cos(f:angleTo(other) - v.block_angle) < 0 then return true end
  if v.block_reflect then sendBack(f, other) end
  return false
end

local function partOf(move, k)
  if k == nil or k == 0 then return move end
  return move.combo[k]
end

local function newModule(id, spec)
  local module = {}
  local moves = spec.moves or {}
  local taken = {}
  for _, m in ipairs(moves) do taken[BUTTONS[m.button] or -1] = true end
  for _, b in ipairs(spec.remove or {}) do taken[BUTTONS[b] or -1] = true end

  local bars = {}
  for _, b in ipairs(spec.bars or {}) do bars[b.id] = b end

  local action = {
    start = function(f, s, args)
      s.move = moves[args.move]
      s.part = partOf(s.move, args.part)
      s.at = 1
      f.vars["cd_" .. s.move.id] = s.move.cooldown
      s.from = world.tick
      if not spend(f, bars, s.move, s.move.bar_cost or 0) then return DONE end
      if s.move.trigger == "charge" then return "charge" end
      return "windup"
    end,
    -- Held on: a charge trigger's power grows with the hold; after a swing, the finisher goes off once held long enough.
    charge = function(f, s, ticks)
      local fin = s.swung and s.move.finisher
      f:scaleSpeed(fin and fin.charge_walk or s.move.walk or 1)
      if fin then pose(f, s, fin.charge_row, fin.charge_frames) else pose(f, s, s.move.row, s.move.frames) end
      if f:isHeld(BUTTONS[s.move.button]) then return end
      if fin then
        if world.tick - s.from < fin.charge then return DONE end
        s.part, s.at, s.from, s.swung = fin, 1, nil, nil
      else
        s.power = 1 + (s.move.charge_power - 1) * math.min(1, ticks / math.max(1, s.move.charge_max))
      end
      return "windup", NOW
    end,
    windup = function(f, s, ticks)
      holding(f, s)
      f:scaleSpeed(s.part.walk or 1)
      pose(f, s, s.part.row, s.part.frames)
      if ticks < (s.part.windup or 0) then return end
      return "step"
    end,
    step = function(f, s, ticks)
      holding(f, s)
      f:scaleSpeed(s.part.walk or 1)
      pose(f, s, s.part.row, s.part.frames)
      local step = s.part.steps[s.at]
      if step == nil then return "recovery" end
      if ticks == 0 then s.length = begin(f, s, step) end
      if not spend(f, bars, s.move, (s.move.bar_drain or 0) / TICKS_PER_SECOND) then return "recovery" end
      if during(f, s, step, ticks + 1, s.length) then return end
      if step.kind == "repeat" then
        s["rep" .. s.at] = (s["rep" .. s.at] or 0) + 1
        if s["rep" .. s.at] <= step.count then s.at = 1 return "step" end
      end
      s.at = s.at + 1
      return "step"
    end,
    recovery = function(f, s, ticks)
      f:scaleSpeed(s.part.walk or 1)
      pose(f, s, s.part.row, s.part.frames)
      local held = holding(f, s) and s.move.finisher ~= nil
      if ticks < (s.part.recovery or 0) then return end
      local combo = s.move.combo or {}
      local next = (f.vars["combo_" .. s.move.id] or 0) + 1
      if next > #combo or s.part == s.move.finisher then next = 0 end
      f.vars["combo_" .. s.move.id] = next
      f.vars["window_" .. s.move.id] = next > 0 and (s.move.combo_window or 0) or 0
      if held and s.part ~= s.move.finisher then s.swung = true return "charge" end
      return DONE
    end,
  }

  -- True when one of its own moves started.
  local function act(f)
    for _, m in ipairs(moves) do
      local cd = f.vars["cd_" .. m.id] or 0
      if cd > 0 then f.vars["cd_" .. m.id] = cd - 1 end
      local window = f.vars["window_" .. m.id] or 0
      if window > 0 then
        f.vars["window_" .. m.id] = window - 1
        if window == 1 then f.vars["combo_" .. m.id] = 0 end
      end
      if f.vars["out_" .. m.id] then
        local thrown = f:actors(f.vars["out_" .. m.id])[1]
        if thrown ~= nil then f.vars["lieX_" .. m.id], f.vars["lieY_" .. m.id] = thrown.x, thrown.y
        elseif f:distanceToPoint(f.vars["lieX_" .. m.id], f.vars["lieY_" .. m.id]) < f.width then f.vars["out_" .. m.id] = nil end
      end
    end
    for _, b in ipairs(spec.bars or {}) do
      local key, wait = "bar_" .. b.id, f.vars["barwait_" .. b.id] or 0
      if f.vars[key] == nil then f.vars[key] = b.start == "empty" and 0 or b.max end
      if wait > 0 then f.vars["barwait_" .. b.id] = wait - 1
      else f.vars[key] = math.min(b.max, f.vars[key] + b.regen / TICKS_PER_SECOND) end
    end
    local v = f.vars
    if (v.buff_time or 0) > 0 then
      v.buff_time = v.buff_time - 1
      f:scaleSpeed(v.buff_speed)
      -- Armour gives back its share of what he lost since the last tick.
      if f.health < (v.hp_was or f.health) then f:heal((v.hp_was - f.health) * v.buff_armor) end
      if v.buff_drain then f.energy = f.maxEnergy * v.buff_time / v.buff_total end
      if v.buff_time <= 0 then unbuff(f) end
    end
    v.hp_was = f.health
    if not f.busy then f:setFrame(0, f:hasStatus("stun") and f.stunRow or 0) end
    if f.busy or not f.canAct then return false end
    for i, m in ipairs(moves) do
      local combo = f.vars["combo_" .. m.id] or 0
      local ready = ((f.vars["cd_" .. m.id] or 0) <= 0 or combo > 0) and not f.vars["out_" .. m.id]
        and (bars[m.bar] == nil or f.vars["bar_" .. m.bar] > 0)
      if f:isHeld(BUTTONS[m.button]) and ready and (m.button ~= "ultimate" or f.ultReady) then
        f:perform("creatormove", { move = i, part = combo })
        return true
      end
    end
    return false
  end

  local function hud(f)
    local values = {}
    for _, m in ipairs(moves) do
      local cd = f.vars["cd_" .. m.id] or 0
      values[m.id] = f.vars["out_" .. m.id] and 0 or m.cooldown > 0 and 1 - cd / m.cooldown or 1
    end
    for _, b in ipairs(spec.bars or {}) do values["bar_" .. b.id] = (f.vars["bar_" .. b.id] or 0) / b.max end
    return values
  end

  module.actions = { creatormove = action }
  module.onAct = act
  module.allowHit = allowHit
  module.hud = hud
  return module, taken
end

function kit.class(id, spec)
  return (newModule(id, spec))
end

function kit.extend(id, base, spec)
  local own, taken = newModule(id, spec)
  local module = {}
  for k, v in pairs(base) do module[k] = v end
  local actions = {}
  for k, v in pairs(base.actions or {}) do actions[k] = v end
  actions.creatormove = own.actions.creatormove
  module.actions = actions
  module.allowHit = function(f, other, contact)
    if not allowHit(f, other) then return false end
    if base.allowHit then return base.allowHit(f, other, contact) end
    return true
  end
  module.onAct = function(f)
    if own.onAct(f) then return end
    if base.onAct and not taken[f.action] then base.onAct(f) end
  end
  module.hud = function(f)
    local values = base.hud and base.hud(f) or {}
    for k, v in pairs(own.hud(f)) do values[k] = v end
    return values
  end
  return module
end

return kit
