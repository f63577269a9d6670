-- A footman marches down its lane (the path the mode gives it) and strikes the first foe in reach.
return require("ruin_units").marcher({ actor = "bat", sight = 220, reach = 50, cooldown = 45, wind_up = 8 })
