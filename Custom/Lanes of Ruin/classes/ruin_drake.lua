-- The Drake keeps to its pit in the ruins and burns whatever comes near it.
return require("ruin_units").guard({ range = 300, cooldown = 30 })
