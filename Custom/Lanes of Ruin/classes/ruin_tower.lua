-- A tower stands where the mode put it and throws fire at the nearest foe in range.
return require("ruin_units").guard({ range = 420, cooldown = 40 })
