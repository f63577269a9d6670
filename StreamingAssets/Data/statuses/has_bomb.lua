-- Carrying the bomb: the Bomb Defusal mode moves the bomb with its carrier.
return {}
