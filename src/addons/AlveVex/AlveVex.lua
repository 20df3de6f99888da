-- AlveVex: WoW writes its combat log only while logging is on, and the AlveVex app records from that log.
-- In retail it is turned on in arenas (and off again when leaving, if it was ours); in WoW Forever, where
-- any fight against a player is kept, it stays on.
local FOREVER = false -- the app's installer sets this for WoW Forever

local ours = false
local frame = CreateFrame("Frame")
frame:RegisterEvent("PLAYER_ENTERING_WORLD")
frame:RegisterEvent("ZONE_CHANGED_NEW_AREA")
frame:SetScript("OnEvent", function()
    local _, kind = IsInInstance()
    if FOREVER or kind == "arena" then
        -- The app reads each player's spec from COMBATANT_INFO, written with advanced logging.
        SetCVar("advancedCombatLogging", 1)
        if not LoggingCombat() then
            LoggingCombat(true)
            ours = true
        end
    elseif ours then
        LoggingCombat(false)
        ours = false
    end
end)
