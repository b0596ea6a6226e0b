// The functions the UI calls through IJSRuntime: the colour mode, the busy mark of the window and
// the split editor's video.
window.zalviRelTheme = {
    setDark: dark => document.documentElement.classList.toggle("dark", dark)
};

window.zalviRelActivity = {
    setBusy: busy => document.documentElement.classList.toggle("busy", busy)
};

// The split editor follows the video's playhead and seeks where the timeline is clicked.
window.zalviRelSplit = {
    register: (video, editor) => {
        video._zalviRelTime = () => editor.invokeMethodAsync("OnTimeUpdate", video.currentTime);
        video.addEventListener("timeupdate", video._zalviRelTime);
    },
    unregister: video => {
        if (video && video._zalviRelTime) video.removeEventListener("timeupdate", video._zalviRelTime);
    },
    seekFromClick: (video, timeline, clientX) => {
        const box = timeline.getBoundingClientRect();
        if (!video.duration || box.width === 0) return;
        video.currentTime = Math.min(Math.max((clientX - box.left) / box.width, 0), 1) * video.duration;
    }
};
