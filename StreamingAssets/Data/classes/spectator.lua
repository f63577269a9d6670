-- The spectator flies over the arena and takes no part.
return {}
