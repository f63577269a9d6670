-- Plays the moves a fighter made in the Fighter Editor has: its class script hands them over as tables
-- (StreamingAssets/Creator/moves.json names the steps, the hits and their numbers, already in game units:
-- times in ticks, sizes and walk speeds as fractions, distances in pixels).
--   class(id, spec)        a fighter of its own
--   extend(id, base, spec) a fighter on a game fighter's module: its moves take their buttons, spec.remove turns some off
local kit = {}

local BUTTONS = {
  primary = Action.PRIMARY, secondary = Action.SECONDARY, e = Action.E, r = Action.R, q = Action.Q,
  mobility = Action.MOBILITY, ultimate = Action.ULTIMATE,
}

-- The actor a projectile's look flies as.
local LOOKS = { ball = "baseball", hook = "hookshot" }

local function hitsOf(step)
  local damage, force = 0, 0
  for _, h in ipairs(step.hits or {}) do
    if h.kind == "damage" then damage = damage + (h.amount or 0) end
    if h.kind == "knockback" then force = force + (h.strength or 0) end
  end
  return damage, force
end

local function shaped(a, step, damage, force)
  a.damage = damage
  a.force = force
  if step.size and step.size > 0 then
    a.sizeMultiplier = a.sizeMultiplier * step.size
    a:refreshHitBox()
  end
end

-- A step starts: what it puts in the world, and how many ticks it lasts.
local function begin(f, step)
  local angle = f:angleToPoint(f.aimX, f.aimY)
  local damage, force = hitsOf(step)
  if step.kind == "melee" then
    local reach = step.shape == "around" and 0 or f.width * 0.5 + step.reach * 0.5
    local a = f:spawn("bat", f.x + math.cos(angle) * reach, f.y + math.sin(angle) * reach, angle)
    shaped(a, step, damage, force)
    if step.shape == "around" then
      a.sizeMultiplier = a.sizeMultiplier * (f.width + step.reach * 2) / math.max(1, a.width)
      a:refreshHitBox()
    end
    a.time = math.max(1, step.time)
    f:sound("punch")
    return step.time
  elseif step.kind == "projectile" then
    local n = math.max(1, step.count or 1)
    for i = 1, n do
      local turn = angle + (i - (n + 1) * 0.5) * 0.2
      local a = f:spawn(LOOKS[step.look] or step.look, f.x + math.cos(turn) * (f.width * 0.5 + 10), f.y + math.sin(turn) * (f.width * 0.5 + 10), turn)
      shaped(a, step, damage, force)
      a.speed = step.speed
      a.time = math.max(1, math.floor(step.range / math.max(1, step.speed)))
    end
    f:sound(step.look)
    return 1
  end
  return step.time or 1
end

-- One tick of a running step; true while it goes on.
local function during(f, step, ticks, length, button)
  if step.kind == "block" then
    if step.hold and not f:isHeld(BUTTONS[button]) then return false end
    f:invulnerableThisTick()
  end
  return ticks < length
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

  local action = {
    start = function(f, s, args)
      s.move = moves[args.move]
      s.part = partOf(s.move, args.part)
      s.at = 1
      f.vars["cd_" .. s.move.id] = s.move.cooldown
      return "windup"
    end,
    windup = function(f, s, ticks)
      f:scaleSpeed(s.part.walk or 1)
      if ticks < (s.part.windup or 0) then return end
      return "step"
    end,
    step = function(f, s, ticks)
      f:scaleSpeed(s.part.walk or 1)
      local step = s.part.steps[s.at]
      if step == nil then return "recovery" end
      if ticks == 0 then s.length = begin(f, step) end
      if during(f, step, ticks + 1, s.length, s.move.button) then return end
      s.at = s.at + 1
      return "step"
    end,
    recovery = function(f, s, ticks)
      f:scaleSpeed(s.part.walk or 1)
      if ticks < (s.part.recovery or 0) then return end
      local combo = s.move.combo or {}
      local next = (f.vars["combo_" .. s.move.id] or 0) + 1
      if next > #combo then next = 0 end
      f.vars["combo_" .. s.move.id] = next
      f.vars["window_" .. s.move.id] = next > 0 and (s.move.combo_window or 0) or 0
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
    end
    if f.busy or not f.canAct then return false end
    for i, m in ipairs(moves) do
      local combo = f.vars["combo_" .. m.id] or 0
      local ready = (f.vars["cd_" .. m.id] or 0) <= 0 or combo > 0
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
      values[m.id] = m.cooldown > 0 and 1 - cd / m.cooldown or 1
    end
    return values
  end

  module.actions = { creatormove = action }
  module.onAct = act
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
