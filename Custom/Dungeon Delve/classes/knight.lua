-- The knight: Primary swings the sword in front of him.
return require("delve_blows").class({ actor = "bat", gap = 17, wait = 6, cooldown = 26, sound = "punch", hud = true })
