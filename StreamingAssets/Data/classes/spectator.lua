-- The spectator flies over the arena and takes no part. Primary watches the next fighter,
-- secondary the one before, and a move flies free again.
local spectator = {}

local function watchable(f, other)
  return other ~= nil and other.id ~= f.id and not other.nonCombatant and not other.dead and not other.ghost
end

local function watch(f, target)
  f.vars.watching = target and target.id or nil
  f:setViewTarget(target)
end

local function step(f, dir)
  local all = world:fighters()
  local n = #all
  local from = dir > 0 and 0 or n + 1
  for i = 1, n do if all[i].id == f.vars.watching then from = i end end
  for k = 1, n do
    local cand = all[(from - 1 + dir * k) % n + 1]
    if watchable(f, cand) then watch(f, cand) return end
  end
  watch(f, nil)
end

function spectator.onAct(f)
  if f.moveX ~= 0 or f.moveY ~= 0 then
    if f.vars.watching then watch(f, nil) end
  elseif f:isPress(Action.PRIMARY) then step(f, 1)
  elseif f:isPress(Action.SECONDARY) then step(f, -1)
  elseif f.vars.watching and not watchable(f, world:find(f.vars.watching)) then step(f, 1)
  end
end

return spectator
