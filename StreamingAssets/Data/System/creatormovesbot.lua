-- How bots play a fighter made in the Fighter Editor: close in and press a move's button when the target is
-- within its reach (the playbook lists each move's button and reach).
--   playbook(id, spec)        a fighter of its own
--   extend(id, base, spec)    a fighter on a game fighter's playbook: its own moves first, then the base's
local kit = {}

local BUTTONS = {
  primary = Action.PRIMARY, secondary = Action.SECONDARY, e = Action.E, r = Action.R, q = Action.Q,
  mobility = Action.MOBILITY, ultimate = Action.ULTIMATE,
}

local function reachOf(spec)
  local reach = 60
  for _, m in ipairs(spec.moves or {}) do
    if m.role == "attack" and m.reach > reach then reach = m.reach end
  end
  return reach
end

-- Presses the first attack in reach; true when it pressed one.
local function attack(me, spec)
  local t = me.target
  if t == nil then return false end
  local self = me.me
  local dx, dy = t.x - self.x, t.y - self.y
  local far = math.sqrt(dx * dx + dy * dy)
  for _, m in ipairs(spec.moves or {}) do
    if m.role == "attack" and not m.ultimate and far < m.reach + 20 then
      me:aimAt(t.x, t.y)
      me:press(BUTTONS[m.button])
      return true
    end
  end
  return false
end

function kit.playbook(id, spec)
  local bot = {}
  local reach = reachOf(spec)
  bot.style = { range = reach * 0.7, minRange = 0, maxRange = reach, strafe = 0.2, reach = reach }
  function bot.think(me)
    local t = me.target
    if t == nil then return end
    me:aimAt(t.x, t.y)
    me:moveTo(t.x, t.y)
    attack(me, spec)
  end
  return bot
end

function kit.extend(id, base, spec)
  local bot = {}
  for k, v in pairs(base) do bot[k] = v end
  function bot.think(me)
    if attack(me, spec) then return end
    if base.think then base.think(me) end
  end
  return bot
end

return kit
