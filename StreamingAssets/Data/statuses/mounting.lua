-- The mount's cast: when it runs its course the fighter sits on its mount.
local mounting = {}

function mounting.onExpire(s)
  if s.time <= 0 and s.target ~= nil and not s.target.dead then
    s.target:applyStatus("mounted", 1000000)
  end
end

return mounting
