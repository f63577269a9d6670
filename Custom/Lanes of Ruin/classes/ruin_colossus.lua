-- The Colossus keeps to its pit in the ruins and hurls fire at whatever comes near it.
return require("ruin_units").guard({ range = 300, cooldown = 50 })
