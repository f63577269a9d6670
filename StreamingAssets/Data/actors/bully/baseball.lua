-- The bully's baseball flies straight on and stops at the first foe it hits or at the arena's edge: a
-- fireball's flight.
return require("actors/wizard/fireball")
