-- The bully runs at its target and swings its bat when it is close.
local bot = {}

bot.style = { range = 40, minRange = 0, maxRange = 80, strafe = 0.1, reach = 45, melee = true }

function bot.think(me)
  local t = me.target
  if t == nil then return end
  me:aimAt(t.x, t.y)
  me:moveTo(t.x, t.y)
  local self = me.me
  local dx, dy = t.x - self.x, t.y - self.y
  if dx * dx + dy * dy < 60 * 60 then
    me:commit()
    me:press(Action.PRIMARY)
  end
end

return bot
