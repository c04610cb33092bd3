-- clip-chime.lua: plays a short chime when OBS saves the replay buffer.
-- Written by VelriFen Configurator into its chime folder and registered in the scene
-- collection's scripts. The preferred sound is NVIDIA's Instant Replay cue when it is on this
-- PC; otherwise clip-chime.wav beside this script plays.

obs = obslua
local ffi = require("ffi")

ffi.cdef [[
int PlaySoundA(const char *sound, void *module, unsigned int flags);
]]

local winmm = ffi.load("winmm")
local SND_ASYNC = 0x0001
local SND_NODEFAULT = 0x0002
local SND_FILENAME = 0x00020000

local preferred = [=[__CHIME_PREFERRED__]=]

local function exists(path)
    if path == nil or path == "" then
        return false
    end
    local file = io.open(path, "rb")
    if file == nil then
        return false
    end
    file:close()
    return true
end

local function sound_path()
    if exists(preferred) then
        return preferred
    end
    return script_path() .. "clip-chime.wav"
end

local function on_event(event)
    if event == obs.OBS_FRONTEND_EVENT_REPLAY_BUFFER_SAVED then
        winmm.PlaySoundA(sound_path(), nil, SND_FILENAME + SND_ASYNC + SND_NODEFAULT)
    end
end

function script_description()
    return "Plays a short chime when a replay is saved."
end

function script_load(settings)
    obs.obs_frontend_add_event_callback(on_event)
end
