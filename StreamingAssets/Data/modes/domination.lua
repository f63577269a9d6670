-- Domination: a team alone on a base for the capture time takes it (a capture holds while the
-- base stands empty or crowded, and starts over when another team stands on it alone); each
-- second every base scores for the team holding it. A base's frame row shows its holder (the
-- team's number plus one), 0 while nobody holds it.
local mount = require("modes/mount")
local zone = require("modes/zone")
local domination = {}

function domination.onStart(mode)
  mode.vars.taking = {}
end

function domination.onTick(mode)
  mount.tick(mode, false)
  local players = mode:players()
  local need = tuning.domination.capture_time * TICKS_PER_SECOND
  local second = world.tick % TICKS_PER_SECOND == 0
  for _, base in ipairs(world:actors("dom_base")) do
    local team = zone.alone(base, players)
    local taking = mode.vars.taking[base.id]
    if team == nil or team + 1 == base.frameRow then
      -- Nobody, a crowd or the holders themselves: a capture under way holds where it is.
    elseif taking ~= nil and taking.team == team then
      taking.ticks = taking.ticks + 1
      if taking.ticks >= need then
        base.frameRow = team + 1
        base:setTeam(team)
        mode.vars.taking[base.id] = nil
      end
    else
      mode.vars.taking[base.id] = { team = team, ticks = 1 }
    end
    if second and base.frameRow > 0 then mode:score(base.frameRow - 1, tuning.domination.base_points) end
  end
end

return domination
