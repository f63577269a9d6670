-- The mage: Primary throws a fireball where she aims.
return require("delve_blows").class({ actor = "fireball", gap = 10, wait = 8, cooldown = 32, sound = "fireball", hud = true })
