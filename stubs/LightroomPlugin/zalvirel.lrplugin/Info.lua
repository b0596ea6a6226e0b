--[[
  The ZalviRel plug-in of Lightroom Classic, as the program ships it beside itself
  (LightroomPlugin/zalvirel.lrplugin) and installs it into Lightroom's Modules folder.

  Stands in for the real plug-in, whose Lua code is not part of this code: this file marks the
  folder as a plug-in for Lightroom. The plug-in's side of the bridge (hello, the poll for commands,
  the answers, presence, looks, exports, the end-editing action) is played by stubs/LightroomPlugin.
]]
return {
  LrSdkVersion = 10.0,
  LrSdkMinimumVersion = 10.0,
  LrToolkitIdentifier = 'com.zalvirel.lightroom',
  LrPluginName = 'ZalviRel',
  VERSION = { major = 1, minor = 0, revision = 0, build = 12 },
}
