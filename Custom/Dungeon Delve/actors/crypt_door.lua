-- The sealed door before the sanctum: the mode breaks it once the warren and the gallery are cleared.
return {}
