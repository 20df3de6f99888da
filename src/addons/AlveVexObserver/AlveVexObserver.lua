-- AlveVex Observer: what you look at and what it cost, kept in AlveVexObserverDB for the AlveVex app, which reads
-- it from WTF\Account\<account>\SavedVariables after a /reload or a log out.
--   subjects[kind:id] = { kind, id, name, first, last, looks, secs, events = {{t, s, ctx, p, q, n, why, ch}}, notes = {{t, text}}, class, level }
--   prices[itemID]    = {{t, min, q, src}}, each price the auction house showed you
--   lastScan, prevScan = { t, n, region, realm, faction, prices = {[itemID] = {min, listed, name}} }, from /mco scan
-- Market.lua (loaded first) is written by the app: AlveVexObserverMarket, everyone's shared prices.
local db
local watching -- what the tooltip shows: { key, kind, id, name, since, class, level }
local look     -- the look counted for it, once it was shown long enough
local auctionHouseOpen = false

local function Me() return UnitName("player") .. "-" .. GetRealmName() end

local function Place() return auctionHouseOpen and "Auction House" or GetRealZoneText() or "?" end

-- The last price known for an item: your own reading, else everyone's.
local function KnownPrice(id)
    local list = db.prices[id]
    local last = list and list[#list]
    if last then return last.min, last.q end
    local market = AlveVexObserverMarket and AlveVexObserverMarket.items and AlveVexObserverMarket.items[id]
    if market then return market[2], market[3] end
end

local function Count(w)
    local s = db.subjects[w.key]
    if not s then
        s = { kind = w.kind, id = w.id, first = time(), looks = 0, secs = 0, events = {}, notes = {} }
        db.subjects[w.key] = s
    end
    s.name, s.last, s.looks = w.name or s.name, time(), s.looks + 1
    if w.kind == "player" then s.class, s.level = w.class, w.level end
    look = { t = time(), s = 0, ctx = Place(), ch = Me() }
    if w.kind == "item" then
        look.p, look.q = KnownPrice(w.id)
        look.n = GetItemCount(w.id, true)
    end
    table.insert(s.events, look)
    db.lastKey = w.key
end

-- The tooltip moved on: a counted look keeps how long it lasted.
local function Done()
    if look then
        local shown = GetTime() - watching.since
        look.s = math.floor(shown + 0.5)
        local s = db.subjects[watching.key]
        s.secs = s.secs + shown
    end
    watching, look = nil, nil
end

local function Watch(kind, id, name, class, level)
    if not db or not id then return end
    local key = kind .. ":" .. id
    if watching and watching.key == key then return end
    if watching then Done() end
    watching = { key = key, kind = kind, id = id, name = name, since = GetTime(), class = class, level = level }
end

local ticker = CreateFrame("Frame")
ticker:SetScript("OnUpdate", function()
    if not watching then return end
    if not GameTooltip:IsShown() then Done()
    elseif not look and GetTime() - watching.since >= (db.minDwell or 2.5) then Count(watching) end
end)

if TooltipDataProcessor then
    TooltipDataProcessor.AddTooltipPostCall(Enum.TooltipDataType.Item, function(tip, data)
        if tip ~= GameTooltip or not data or not data.id then return end
        Watch("item", data.id, C_Item.GetItemNameByID(data.id))
    end)
    TooltipDataProcessor.AddTooltipPostCall(Enum.TooltipDataType.Spell, function(tip, data)
        if tip ~= GameTooltip or not data or not data.id then return end
        Watch("spell", data.id, C_Spell and C_Spell.GetSpellName and C_Spell.GetSpellName(data.id) or GetSpellInfo(data.id))
    end)
    TooltipDataProcessor.AddTooltipPostCall(Enum.TooltipDataType.Unit, function(tip)
        if tip ~= GameTooltip then return end
        local _, unit = tip:GetUnit()
        if unit and UnitIsPlayer(unit) then
            Watch("player", UnitGUID(unit), GetUnitName(unit, true), (UnitClass(unit)), UnitLevel(unit))
        end
    end)
end

-- A price the auction house showed, kept unless it is the same as the last one of the last ten minutes.
local function Price(id, min, listed)
    if not id or not min or min <= 0 then return end
    local list = db.prices[id] or {}
    db.prices[id] = list
    local last = list[#list]
    if last and last.min == min and time() - last.t < 600 then return end
    table.insert(list, { t = time(), min = min, q = listed, src = "auction house" })
end

local scanning = false
local function Scan()
    if not auctionHouseOpen then print("AlveVex: open the auction house first.") return end
    scanning = true
    C_AuctionHouse.ReplicateItems()
    print("AlveVex: scanning the auction house...")
end

local function Scanned()
    scanning = false
    local rows, n = {}, C_AuctionHouse.GetNumReplicateItems()
    for i = 0, n - 1 do
        local name, _, count, _, _, _, _, _, _, buyout, _, _, _, _, _, _, itemID = C_AuctionHouse.GetReplicateItemInfo(i)
        if itemID and buyout and buyout > 0 and count and count > 0 then
            local each, row = math.floor(buyout / count), rows[itemID]
            if not row then rows[itemID] = { each, count, name }
            else
                row[1], row[2] = math.min(row[1], each), row[2] + count
                row[3] = row[3] or name
            end
        end
    end
    db.prevScan = db.lastScan
    db.lastScan = { t = time(), n = n, region = GetCurrentRegionName(), realm = GetRealmName(),
        faction = UnitFactionGroup("player"), prices = rows }
    print("AlveVex: scanned " .. n .. " auctions. /reload to hand them to the app.")
end

local events = CreateFrame("Frame")
for _, e in ipairs({ "ADDON_LOADED", "AUCTION_HOUSE_SHOW", "AUCTION_HOUSE_CLOSED", "COMMODITY_SEARCH_RESULTS_UPDATED",
    "ITEM_SEARCH_RESULTS_UPDATED", "REPLICATE_ITEM_LIST_UPDATE" }) do events:RegisterEvent(e) end
events:SetScript("OnEvent", function(_, e, arg)
    if e == "ADDON_LOADED" and arg == "AlveVexObserver" then
        AlveVexObserverDB = AlveVexObserverDB or {}
        db = AlveVexObserverDB
        db.subjects, db.prices, db.minDwell = db.subjects or {}, db.prices or {}, db.minDwell or 2.5
    elseif e == "AUCTION_HOUSE_SHOW" then auctionHouseOpen = true
    elseif e == "AUCTION_HOUSE_CLOSED" then auctionHouseOpen, scanning = false, false
    elseif e == "COMMODITY_SEARCH_RESULTS_UPDATED" then
        local r = C_AuctionHouse.GetCommoditySearchResultInfo(arg, 1)
        if r then Price(arg, r.unitPrice, C_AuctionHouse.GetCommoditySearchResultsQuantity(arg)) end
    elseif e == "ITEM_SEARCH_RESULTS_UPDATED" then
        local r = C_AuctionHouse.GetItemSearchResultInfo(arg, 1)
        if r then Price(arg.itemID, r.buyoutAmount, C_AuctionHouse.GetNumItemSearchResults(arg)) end
    elseif e == "REPLICATE_ITEM_LIST_UPDATE" and scanning then Scanned()
    end
end)

-- /mco scan: the whole auction house. /mco why <reason>: why you looked at the last thing. /mco note <text>: a note on it.
SLASH_ALVEVEXOBSERVER1 = "/mco"
SlashCmdList.ALVEVEXOBSERVER = function(msg)
    local cmd, rest = msg:match("^(%S*)%s*(.-)$")
    local s = db and db.lastKey and db.subjects[db.lastKey]
    if cmd == "scan" then Scan()
    elseif (cmd == "why" or cmd == "note") and s and rest ~= "" then
        if cmd == "why" then s.events[#s.events].why = rest
        else table.insert(s.notes, { t = time(), text = rest }) end
        print("AlveVex: noted for " .. (s.name or db.lastKey) .. ".")
    else
        print("AlveVex: /mco scan (at the auction house), /mco why <reason> or /mco note <text> (about the last thing you looked at).")
    end
end
