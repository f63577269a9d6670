-- Bomb Defusal: each round one attacker carries the bomb; holding the mount key on the site
-- plants it, and the defenders hold it on the planted bomb to defuse. The blast gives the round
-- to the attackers; a defuse, or the clock running out before a plant, to the defenders.
-- The referee (bomb_control) shows the round in its frame column: 0 carried, 1 dropped,
-- 2 planting, 3 planted, 4 gone off, 5 defused. The bomb shows column 1 while carried.
local mount = require("modes/mount")
local bomb = {}

local CARRIED, DROPPED, PLANTING, PLANTED, BLOWN, DEFUSED = 0, 1, 2, 3, 4, 5
local RED, BLUE = 1, 3
local REACH = 40

local function first(tag) return world:actors(tag)[1] end

local function onSite(f, site)
  return math.abs(f.x - site.x) < site.width / 2 and math.abs(f.y - site.y) < site.length / 2
end

local function defenders() return world.attackers == RED and BLUE or RED end

local function setPrompt(mode, team, text) mode.vars.prompt[team] = text end

function bomb.onStart(mode)
  local v = mode.vars
  v.prompt = {}
  v.started = world.tick
  v.holdSince = nil
  v.carrier = nil
  local control = first("bomb_control")
  control.frameCol = CARRIED
  local carrier = mode:players(world.attackers)[1]
  local at = carrier or control
  v.bomb = world:spawn("bomb", nil, at.x, at.y, 0).id
  world:find(v.bomb):setTeam(world.attackers)
  if carrier ~= nil then
    carrier:applyStatus("has_bomb", 1000000)
    v.carrier = carrier.id
  end
end

-- The mount key held for `ticks` running: true once the hold has lasted that long.
local function held(mode, f, status, ticks)
  local v = mode.vars
  if not f:isHeld(Action.MOUNT) then
    v.holdSince = nil
    f:removeStatus(status)
    return false
  end
  if v.holdSince == nil then
    v.holdSince = world.tick
    f:removeStatus("mounting")
    f:removeStatus("mounted")
    f:applyStatus(status, ticks + 1)
  end
  return world.tick - v.holdSince >= ticks
end

local function carry(mode, control, site, thing)
  local v = mode.vars
  local carrier = v.carrier and world:find(v.carrier)
  if carrier ~= nil and (carrier.dead or carrier.ghost) then
    control.frameCol = DROPPED
    v.carrier = nil
    carrier = nil
  end
  if carrier == nil then
    thing.frameCol = 0
    for _, f in ipairs(mode:players(world.attackers)) do
      if f:distanceTo(thing) < REACH then
        f:applyStatus("has_bomb", 1000000)
        v.carrier = f.id
        control.frameCol = CARRIED
        carrier = f
        break
      end
    end
    if carrier == nil then return end
  end
  thing.frameCol = 1
  thing:setPosition(carrier.x, carrier.y - 10)
  if not onSite(carrier, site) then
    v.holdSince = nil
    carrier:removeStatus("planting")
    control.frameCol = CARRIED
    setPrompt(mode, carrier.team, "")
    return
  end
  carrier:applyStatus("bomb_use", 2)
  if held(mode, carrier, "planting", tuning.bomb.plant_time * TICKS_PER_SECOND) then
    carrier:removeStatus("planting")
    carrier:removeStatus("has_bomb")
    v.carrier = nil
    v.holdSince = nil
    v.fuseEnds = world.tick + tuning.bomb.fuse_time * TICKS_PER_SECOND
    thing.frameCol = 2
    thing:setPosition(site.x, site.y)
    control.frameCol = PLANTED
    setPrompt(mode, carrier.team, "")
    return
  end
  control.frameCol = v.holdSince ~= nil and PLANTING or CARRIED
  setPrompt(mode, carrier.team, v.holdSince ~= nil and "PLANTING..." or "{mount} TO PLANT")
end

local function defuse(mode, control, thing)
  local v = mode.vars
  local team = defenders()
  local defuser = nil
  for _, f in ipairs(mode:players(team)) do
    if f:distanceTo(thing) < REACH * 2 then defuser = f break end
  end
  if defuser == nil then
    v.holdSince = nil
    setPrompt(mode, team, "")
    return
  end
  defuser:applyStatus("bomb_use", 2)
  if held(mode, defuser, "defusing", tuning.bomb.defuse_time * TICKS_PER_SECOND) then
    defuser:removeStatus("defusing")
    control.frameCol = DEFUSED
    setPrompt(mode, team, "")
    mode:endRound(team)
    return
  end
  setPrompt(mode, team, v.holdSince ~= nil and "DEFUSING..." or "{mount} TO DEFUSE")
end

function bomb.onTick(mode)
  local v = mode.vars
  local control, site = first("bomb_control"), first("bomb_site")
  local thing = v.bomb and world:find(v.bomb)
  if control ~= nil and site ~= nil and thing ~= nil then
    if control.frameCol == PLANTED then
      if world.tick >= v.fuseEnds then
        control.frameCol = BLOWN
        world:effect("bloodsplat", thing.x, thing.y)
        mode:endRound(world.attackers)
        return
      end
      defuse(mode, control, thing)
    else
      carry(mode, control, site, thing)
      if world.tick - v.started >= tuning.bomb.round_time * TICKS_PER_SECOND then
        mode:endRound(defenders())
        return
      end
    end
  end
  mount.tick(mode, false)
end

function bomb.hud(mode, team)
  local prompt = mode.vars.prompt
  return { prompt = prompt ~= nil and prompt[team] or "" }
end

return bomb
