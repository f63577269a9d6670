-- For the modes that are won by standing on a place (a hill, a base): the team standing alone on it.
local zone = {}

-- The one team with fighters inside the actor's circle; nil when nobody or more than one team is.
function zone.alone(actor, players)
  local team = nil
  for _, f in ipairs(players) do
    if f:distanceTo(actor) < actor.width / 2 then
      if team ~= nil and team ~= f.team then return nil end
      team = f.team
    end
  end
  return team
end

return zone
