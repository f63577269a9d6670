-- Payload: the cart rolls toward the far end of the side that has more fighters beside it (Red
-- pushes it right, Blue left); reaching an end delivers it for that side and it goes back to the
-- middle. Its frame row shows who pushes: 1 Red, 2 Blue, 0 nobody. Mobility mounts as well.
local mount = require("modes/mount")
local payload = {}

local NEAR = 400
local END = 300
local RED, BLUE = 1, 3

local function carts() return world:actors("payload_cart") end

function payload.onStart(mode)
  mode.vars.starts = mode.vars.starts or {}
  for _, cart in ipairs(carts()) do
    local start = mode.vars.starts[cart.id]
    if start == nil then
      mode.vars.starts[cart.id] = { x = cart.x, y = cart.y }
    else
      cart:setPosition(start.x, start.y)
    end
  end
end

function payload.onTick(mode)
  mount.tick(mode, true)
  local players = mode:players()
  for _, cart in ipairs(carts()) do
    local red, blue = 0, 0
    for _, f in ipairs(players) do
      if f:distanceTo(cart) < NEAR then
        if f.team == RED then red = red + 1 elseif f.team == BLUE then blue = blue + 1 end
      end
    end
    local step = tuning.payload.push_speed
    if red > blue then
      cart.frameRow = 1
      cart:setPosition(cart.x + step, cart.y)
    elseif blue > red then
      cart.frameRow = 2
      cart:setPosition(cart.x - step, cart.y)
    else
      cart.frameRow = 0
    end
    local team = cart.x >= world.maxX - END and RED or cart.x <= world.minX + END and BLUE or nil
    if team ~= nil then
      local start = mode.vars.starts[cart.id]
      cart:setPosition(start.x, start.y)
      mode:score(team, 1)
    end
  end
end

return payload
