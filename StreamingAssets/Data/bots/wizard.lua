-- The wizard keeps its distance and throws fireballs, leading a moving target.
local bot = {}

bot.style = { range = 320, minRange = 180, maxRange = 480, strafe = 0.6, lead = 1 }

function bot.think(me)
  local t = me.target
  if t == nil then return end
  me:aimLead(tuning.fireball.speed)
  me:keepRange(bot.style.range)
  if me:clearShot(t.x, t.y) then me:press(Action.PRIMARY) end
end

return bot
