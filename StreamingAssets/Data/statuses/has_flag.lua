-- Carrying the foes' flag: the Capture the Flag mode moves the flag with its carrier.
return {}
