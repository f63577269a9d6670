-- Dungeon Delve: the party wakes each chamber by walking into it; the warren leaves gear, clearing the warren and
-- the gallery breaks the crypt door, and the Lich's fall wins the delve.
local delve = {}

-- The crypt's own team, which no party plays on.
local MONSTERS = 2

local chambers = {
  { id = "warren",  x0 = 1100, x1 = 2000, monsters = { "crypt_ghoul", "crypt_ghoul", "crypt_ghoul" }, loot = true },
  { id = "gallery", x0 = 2200, x1 = 3050, monsters = { "crypt_ghoul", "crypt_ghoul", "crypt_ghoul", "crypt_ghoul" } },
  { id = "sanctum", x0 = 3250, x1 = 4100, monsters = { "lich" }, boss = true },
}
local Y0, Y1 = 448, 1344

local function inside(f, c) return f.x >= c.x0 and f.x <= c.x1 and f.y >= Y0 and f.y <= Y1 end

local function wake(mode, c)
  local v = mode.vars
  v["woke_" .. c.id] = true
  local health = tuning.delve.monster_health
  local ids = {}
  for i, class in ipairs(c.monsters) do
    local m = mode:spawn(class, MONSTERS, (c.x0 + c.x1) / 2 + 120 * (i - (#c.monsters + 1) / 2), 896)
    if m ~= nil then
      m.maxHealth = m.maxHealth * health
      m.health = m.maxHealth
      ids[#ids + 1] = m.id
    end
  end
  v["left_" .. c.id] = ids
end

local function cleared(mode, c)
  for _, id in ipairs(mode.vars["left_" .. c.id] or {}) do
    local m = world.find(id)
    if m ~= nil and not m.dead then return false end
  end
  return true
end

function delve.onStart(mode)
  mode.vars.falls = 0
end

function delve.onSpawn(mode, f)
  if not f.npc then mode.vars.party = f.team end
end

function delve.onTick(mode)
  local v = mode.vars
  for _, c in ipairs(chambers) do
    if not v["woke_" .. c.id] then
      for _, f in ipairs(mode:players()) do
        if inside(f, c) then wake(mode, c); break end
      end
    elseif not v["done_" .. c.id] and not c.boss and cleared(mode, c) then
      v["done_" .. c.id] = true
      if c.loot then world.spawn("delve_gear", nil, (c.x0 + c.x1) / 2, Y1 - 200, 0) end
    end
  end
  if v.done_warren and v.done_gallery and not v.sealBroken then
    v.sealBroken = true
    for _, door in ipairs(world.actors("crypt_door")) do door:kill() end
  end
end

function delve.onDeath(mode, victim, killer)
  if victim.classId == "lich" then mode:win(mode.vars.party); return end
  if victim.npc then return end
  mode.vars.falls = (mode.vars.falls or 0) + 1
  if mode.vars.falls > tuning.delve.revives then mode:lose() end
end

-- "equip": the player puts on the gear they carry in that slot.
function delve.onCommand(mode, f, command, arg)
  if command ~= "equip" then return end
  local bag = f.vars.bag or {}
  local item = bag[tonumber(arg) or 0]
  if item == nil or item.worn then return end
  item.worn = true
  f.maxHealth = f.maxHealth + 100
  f:heal(100)
  f.damageMultiplier = f.damageMultiplier * 1.25
  mode:setUi(f, "gear", "1: " .. item.name .. " (worn)")
end

return delve
