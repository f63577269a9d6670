-- A ghoul of the crypt: claws what is in front of it.
return require("delve_blows").class({ actor = "bat", gap = 14, wait = 10, cooldown = 40 })
