-- Mounts, for the modes that allow them: holding the mount key (and Mobility where a mode says so)
-- starts the cast (the mounting status), which seats the fighter (mounted) when it runs its course.
local mount = {}

-- Statuses under which the mount key does something else.
local busy = { "mounting", "mounted", "bomb_use", "planting", "defusing" }

local function free(f)
  for _, id in ipairs(busy) do
    if f:hasStatus(id) then return false end
  end
  return true
end

function mount.tick(mode, onMobility)
  if not world.mountsAllowed then return end
  for _, f in ipairs(mode:players()) do
    local asked = f:isHeld(Action.MOUNT) or (onMobility and f:isHeld(Action.MOBILITY))
    if asked and free(f) then f:applyStatus("mounting", tuning.mount.cast_time) end
  end
end

return mount
