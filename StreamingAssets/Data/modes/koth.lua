-- King of the Hill: a team standing on the hill with no foe on it scores every second. The hill's
-- frame row shows who holds it (the team's number plus one), 0 when nobody or a crowd does.
local mount = require("modes/mount")
local zone = require("modes/zone")
local koth = {}

function koth.onTick(mode)
  mount.tick(mode, false)
  local players = mode:players()
  for _, hill in ipairs(world:actors("koth_hill")) do
    local team = zone.alone(hill, players)
    hill.frameRow = team ~= nil and team + 1 or 0
    if team ~= nil and world.tick % TICKS_PER_SECOND == 0 then
      mode:score(team, tuning.koth.hill_points)
    end
  end
end

return koth
