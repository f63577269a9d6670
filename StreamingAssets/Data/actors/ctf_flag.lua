-- A team's flag: the arena names its team; the Capture the Flag mode carries and returns it.
local flag = {}

function flag.onSpawn(a, args)
  if args ~= nil and args.team ~= nil then a:setTeam(args.team) end
end

return flag
