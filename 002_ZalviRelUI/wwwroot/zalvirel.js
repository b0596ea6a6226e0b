// The functions the UI calls through IJSRuntime: the colour mode and the busy mark of the window.
window.zalviRelTheme = {
    setDark: dark => document.documentElement.classList.toggle("dark", dark)
};

window.zalviRelActivity = {
    setBusy: busy => document.documentElement.classList.toggle("busy", busy)
};
