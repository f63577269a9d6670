-- The Lich of the sanctum: throws fire, and faster once it is below half its health.
local COOLDOWN, ENRAGED_COOLDOWN = 50, 25

local lich = require("delve_blows").class({
  actor = "fireball", gap = 10, wait = 12, sound = "fireball",
  cooldown = function(f) return f.vars.enraged and ENRAGED_COOLDOWN or COOLDOWN end,
})

local act = lich.onAct
function lich.onAct(f)
  if not f.vars.enraged and f.healthPercent < 0.5 then
    f.vars.enraged = true
    f.runSpeed = f.runSpeed * 1.5
    f:label("Enraged", 1, 0.3, 0.2)
  end
  act(f)
end

return lich
