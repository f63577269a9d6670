-- What a Fighter Editor move's hits do besides damage and knockback: creatormoves.lua writes them into the vars of
-- the actor that lands them, and the actor scripts hand each fighter they hit here.
return function(a, other)
  local v = a.vars
  if not other.isFighter or not a:isFoe(other) then return end
  if v.stun then other:applyStatus("stun", v.stun, 0, a.owner) end
  if v.slow then other:applyStatus("slow", v.slowTime, v.slow, a.owner) end
  if v.burn then other:applyStatus("burn", v.burnTime, v.burn, a.owner) end
  if v.lifesteal and a.owner ~= nil then a.owner:heal(a.damage * a.owner.damageMultiplier * v.lifesteal) end
end
