-- Capture the Flag: each team's flag stands at its base; a foe who touches it carries it, and
-- scores by bringing it to their own flag's stand. A carrier who falls sends the flag home.
local mount = require("modes/mount")
local ctf = {}

local REACH = 60

local function flags() return world:actors("ctf_flag") end

-- Where each flag stands, by its team.
local function stands(mode)
  local v = mode.vars
  if v.stands == nil then
    v.stands = {}
    for _, flag in ipairs(flags()) do v.stands[flag.team] = { x = flag.x, y = flag.y } end
  end
  return v.stands
end

local function sendHome(mode, flag)
  local home = stands(mode)[flag.team]
  flag:setPosition(home.x, home.y)
  mode.vars.carriers[flag.id] = nil
end

function ctf.onStart(mode)
  mode.vars.carriers = {}
  for _, flag in ipairs(flags()) do sendHome(mode, flag) end
end

function ctf.onTick(mode)
  mount.tick(mode, false)
  local home = stands(mode)
  for _, flag in ipairs(flags()) do
    local id = mode.vars.carriers[flag.id]
    local carrier = id and world:find(id)
    if carrier ~= nil and (carrier.dead or carrier.ghost or not carrier:hasStatus("has_flag")) then
      if not carrier.dead then carrier:removeStatus("has_flag") end
      sendHome(mode, flag)
      carrier = nil
    end
    if carrier ~= nil then
      flag:setPosition(carrier.x, carrier.y)
      local own = home[carrier.team]
      if own ~= nil and carrier:distanceToPoint(own.x, own.y) < REACH then
        carrier:removeStatus("has_flag")
        sendHome(mode, flag)
        mode:score(carrier.team, 1)
      end
    else
      for _, f in ipairs(mode:players()) do
        if f.team ~= flag.team and not f:hasStatus("has_flag") and f:distanceTo(flag) < REACH then
          f:applyStatus("has_flag", 1000000)
          mode.vars.carriers[flag.id] = f.id
          break
        end
      end
    end
  end
end

return ctf
