-- Any class without a playbook of its own: close in on the target and press Primary when near.
local bot = {}

bot.style = { range = 120, minRange = 40, maxRange = 300, strafe = 0.3 }

function bot.think(me)
  local t = me.target
  if t == nil then return end
  me:aimAt(t.x, t.y)
  me:moveTo(t.x, t.y)
  local self = me.me
  local dx, dy = t.x - self.x, t.y - self.y
  if dx * dx + dy * dy < 200 * 200 then me:press(Action.PRIMARY) end
end

return bot
