-- An acolyte marches down its lane behind the footmen and throws fire at the first foe in reach.
return require("ruin_units").marcher({ actor = "fireball", sight = 320, reach = 260, cooldown = 60, wind_up = 10 })
