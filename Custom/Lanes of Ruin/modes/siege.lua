-- Siege: Red's base is at the bottom left, Blue's at the top right, and three lanes run between them. Each side has
-- six towers; minion waves march down the lanes; a hero who lands the last blow on a minion or a boss gets its gold
-- and experience, and every level is a skill point. The side whose towers have all fallen loses.
local siege = {}

local RED, BLUE, WILD = 1, 3, 2
local SIZE = 5120

-- Red's lanes from its base; Blue walks the same points mirrored.
local lanes = {
  { { 640, 640 }, { 900, 2600 }, { 1700, 3300 }, { 2600, 4200 }, { 4480, 4480 } },
  { { 640, 640 }, { 4480, 4480 } },
  { { 640, 640 }, { 2600, 900 }, { 3300, 1700 }, { 4200, 2600 }, { 4480, 4480 } },
}
local towers = { { 760, 1700 }, { 1300, 2950 }, { 1250, 1250 }, { 1900, 1900 }, { 1700, 760 }, { 2950, 1300 } }
local DRAKE, COLOSSUS = { 3520, 3420 }, { 1520, 1360 }
local FIRST_WAVE, BOSS_TIME = 300, 18000

local skills = { "Fury", "Bulwark", "Haste", "Ruinbolt" }
local items = { iron_sword = { name = "Iron Sword", cost = 100 }, leather_boots = { name = "Leather Boots", cost = 80 } }
local bounty = { ruin_footman = { 20, 1 }, ruin_acolyte = { 25, 1 }, ruin_tower = { 150, 3 },
                 ruin_drake = { 300, 5 }, ruin_colossus = { 300, 5 } }

local function mirror(p, team) if team == RED then return p[1], p[2] end return SIZE - p[1], SIZE - p[2] end

local function path(lane, team)
  local points = {}
  for i, p in ipairs(lane) do
    local x, y = mirror(p, team)
    points[i] = { x = x, y = y }
  end
  return points
end

local function hero(mode, f)
  local heroes = mode.vars.heroes or {}
  mode.vars.heroes = heroes
  local h = heroes[f.playerId]
  if h == nil then
    h = { xp = 0, level = 1, points = 0, gold = 150, skills = { 0, 0, 0, 0 }, items = {},
          damage = f.damageMultiplier, health = f.maxHealth, speed = f.runSpeed }
    heroes[f.playerId] = h
  end
  return h
end

-- What the hero's skills and items add to the class's own numbers.
local function apply(h, f)
  local sword = h.items.iron_sword and 0.2 or 0
  local boots = h.items.leather_boots and 0.1 or 0
  f.damageMultiplier = h.damage * (1 + 0.15 * h.skills[1] + 0.1 * h.skills[4] + sword)
  f.maxHealth = h.health + 60 * h.skills[2]
  f.runSpeed = h.speed * (1 + 0.08 * h.skills[3] + boots)
end

local function show(mode, f, h)
  local owned = {}
  for id, item in pairs(items) do if h.items[id] then owned[#owned + 1] = item.name end end
  table.sort(owned)
  mode:ui(f, {
    skillPoints = h.points,
    skillText = "Level " .. h.level .. ", points to spend: " .. h.points,
    goldText = "Gold: " .. h.gold,
    items = #owned > 0 and table.concat(owned, ", ") or "Nothing carried",
  })
end

local function wave(mode)
  for _, lane in ipairs(lanes) do
    for _, team in ipairs({ RED, BLUE }) do
      local points = path(lane, team)
      for i = 1, 4 do
        local class = i == 4 and "ruin_acolyte" or "ruin_footman"
        local m = mode:spawn(class, team, points[1].x + 40 * (i - 2), points[1].y - 40 * (i - 2))
        if m ~= nil then m.vars.path = points; m.vars.at = 2 end
      end
    end
  end
end

function siege.onStart(mode)
  local v = mode.vars
  v.nextWave = world.tick + FIRST_WAVE
  v.drakeAt = world.tick + BOSS_TIME
  v.colossusAt = world.tick + BOSS_TIME
  for _, team in ipairs({ RED, BLUE }) do
    for _, p in ipairs(towers) do
      local x, y = mirror(p, team)
      mode:spawn("ruin_tower", team, x, y)
    end
  end
end

local function boss(mode, class, at, key)
  local v = mode.vars
  if world.tick < v[key] then return end
  v[key] = world.tick + BOSS_TIME
  if #mode:npcs(class) == 0 then mode:spawn(class, WILD, at[1], at[2]) end
end

function siege.onTick(mode)
  local v = mode.vars
  if world.tick >= v.nextWave then
    v.nextWave = world.tick + tuning.siege.wave_time * TICKS_PER_SECOND
    wave(mode)
  end
  boss(mode, "ruin_drake", DRAKE, "drakeAt")
  boss(mode, "ruin_colossus", COLOSSUS, "colossusAt")
end

function siege.onSpawn(mode, f)
  if f.npc then return end
  local h = hero(mode, f)
  apply(h, f)
  f.health = f.maxHealth
  show(mode, f, h)
end

function siege.onDeath(mode, victim, killer)
  if victim.classId == "ruin_tower" then
    for _, t in ipairs(mode:npcs("ruin_tower")) do if t.team == victim.team then return end end
    mode:win(victim.team == RED and BLUE or RED)
  end
  local reward = bounty[victim.classId]
  if reward == nil or killer == nil or killer.npc or not killer.isFighter or killer.team == victim.team then return end
  local h = hero(mode, killer)
  h.gold = h.gold + reward[1]
  h.xp = h.xp + reward[2]
  while h.xp >= 5 * h.level do
    h.xp = h.xp - 5 * h.level
    h.level = h.level + 1
    h.points = h.points + 1
  end
  show(mode, killer, h)
end

function siege.onCommand(mode, f, command, arg)
  if f == nil then return end
  local h = hero(mode, f)
  if command == "learn" then
    local n = tonumber(arg)
    if n == nil or skills[n] == nil or h.points <= 0 or h.skills[n] >= 3 then return end
    h.skills[n] = h.skills[n] + 1
    h.points = h.points - 1
  elseif command == "buy" then
    local item = items[arg]
    if item == nil or h.items[arg] or h.gold < item.cost then return end
    h.gold = h.gold - item.cost
    h.items[arg] = true
  else
    return
  end
  apply(h, f)
  show(mode, f, h)
end

return siege
