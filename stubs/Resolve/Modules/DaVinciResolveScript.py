"""Stand-in for DaVinci Resolve's scripting module, DaVinciResolveScript, with the calls ZalviRel's
bridge script (012 Resolve/DaVinciResolveBridge.py) makes, and CreateTimelineFromClips for editing.

The real module talks to the running Resolve. This one keeps Resolve's state as files under
$XDG_DATA_HOME/resolve-standin (~/.local/share/resolve-standin by default): one JSON file per
project in Projects/, the open project's name in current.txt and one JSON file per render job in
Jobs/. An exported .drp is the project's JSON. The stand-in process (../resolve) renders the jobs
with ffmpeg; scriptapp answers None unless that process runs, as the real one does without Resolve.
"""
import json
import os
import signal
import uuid

DATA = os.path.join(os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "resolve-standin")
PROJECTS = os.path.join(DATA, "Projects")
JOBS = os.path.join(DATA, "Jobs")
CURRENT = os.path.join(DATA, "current.txt")
PID = os.path.join(DATA, "resolve.pid")

# The render presets the stand-in knows: the file extension and ffmpeg's output arguments.
PRESETS = {
    "H.264 Master": (".mp4", ["-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-c:a", "aac"]),
    "ProRes 422": (".mov", ["-c:v", "prores_ks", "-profile:v", "2", "-c:a", "pcm_s16le"]),
}
# Timelines run at 24 frames a second from frame 0.
FPS = 24

_loaded = {}


def read_json(path):
    with open(path, encoding="utf-8") as file:
        return json.load(file)


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path + ".tmp", "w", encoding="utf-8") as file:
        json.dump(value, file, indent=1)
    os.replace(path + ".tmp", path)


def running_pid():
    try:
        with open(PID) as file:
            pid = int(file.read())
        os.kill(pid, 0)
        return pid
    except (OSError, ValueError):
        return None


def scriptapp(name):
    return Resolve() if name == "Resolve" and running_pid() else None


def project_path(name):
    return os.path.join(PROJECTS, name + ".json")


def job_path(job_id):
    return os.path.join(JOBS, job_id + ".json")


def load(name):
    if name not in _loaded:
        _loaded[name] = read_json(project_path(name))
    return _loaded[name]


def save(data):
    write_json(project_path(data["name"]), data)


def current_name():
    try:
        with open(CURRENT, encoding="utf-8") as file:
            return file.read().strip() or None
    except OSError:
        return None


def set_current(name):
    os.makedirs(DATA, exist_ok=True)
    with open(CURRENT, "w", encoding="utf-8") as file:
        file.write(name or "")


class Resolve:
    def GetProjectManager(self):
        return ProjectManager()

    def GetProductName(self):
        return "DaVinci Resolve stand-in"

    def GetVersionString(self):
        return "19.0"

    def OpenPage(self, page):
        return page in ("media", "cut", "edit", "fusion", "color", "fairlight", "deliver")

    def Quit(self):
        pid = running_pid()
        if pid:
            os.kill(pid, signal.SIGTERM)


class ProjectManager:
    def GetProjectListInCurrentFolder(self):
        return sorted(name[:-5] for name in os.listdir(PROJECTS) if name.endswith(".json")) if os.path.isdir(PROJECTS) else []

    def GetCurrentProject(self):
        name = current_name()
        return Project(load(name)) if name and os.path.exists(project_path(name)) else None

    def CreateProject(self, name):
        if os.path.exists(project_path(name)):
            return None
        data = {"name": name, "pool": {"name": "Master", "clips": [], "folders": []}, "timelines": [],
                "currentTimeline": None, "renderSettings": {}, "renderPreset": None, "jobs": []}
        _loaded[name] = data
        save(data)
        set_current(name)
        return Project(data)

    def LoadProject(self, name):
        if not os.path.exists(project_path(name)):
            return None
        set_current(name)
        return Project(load(name))

    def SaveProject(self):
        # Every change is written at once; saving has nothing left to do.
        return current_name() is not None

    def CloseProject(self, project):
        if current_name() == project.GetName():
            set_current(None)
        return True

    def DeleteProject(self, name):
        if name == current_name() or not os.path.exists(project_path(name)):
            return False
        os.remove(project_path(name))
        _loaded.pop(name, None)
        return True

    def ImportProject(self, path, name=None):
        data = read_json(path)
        data["name"] = name or data["name"]
        if os.path.exists(project_path(data["name"])):
            return False
        data["jobs"] = []
        _loaded[data["name"]] = data
        save(data)
        return True

    def ExportProject(self, name, path, withStillsAndLUTs=True):
        if not os.path.exists(project_path(name)):
            return False
        write_json(path, load(name))
        return True


class Project:
    def __init__(self, data):
        self.data = data

    def _timeline(self, name):
        return next((timeline for timeline in self.data["timelines"] if timeline["name"] == name), None)

    def _jobs(self):
        return [read_json(job_path(job)) for job in self.data["jobs"] if os.path.exists(job_path(job))]

    def GetName(self):
        return self.data["name"]

    def SetName(self, name):
        if os.path.exists(project_path(name)):
            return False
        old = self.data["name"]
        os.remove(project_path(old))
        _loaded.pop(old, None)
        self.data["name"] = name
        _loaded[name] = self.data
        save(self.data)
        if current_name() == old:
            set_current(name)
        return True

    def GetMediaPool(self):
        return MediaPool(self.data)

    def GetTimelineCount(self):
        return len(self.data["timelines"])

    def GetTimelineByIndex(self, index):
        return Timeline(self.data, self.data["timelines"][index - 1])

    def GetCurrentTimeline(self):
        timeline = self._timeline(self.data["currentTimeline"])
        return Timeline(self.data, timeline) if timeline else None

    def SetCurrentTimeline(self, timeline):
        self.data["currentTimeline"] = timeline.GetName()
        save(self.data)
        return True

    def GetRenderPresetList(self):
        return list(PRESETS)

    def LoadRenderPreset(self, name):
        if name not in PRESETS:
            return False
        self.data["renderPreset"] = name
        save(self.data)
        return True

    def SetRenderSettings(self, settings):
        self.data["renderSettings"].update(settings)
        # The render range is the current timeline's in and out, as in Resolve.
        timeline = self._timeline(self.data["currentTimeline"])
        if timeline and "MarkIn" in settings and "MarkOut" in settings:
            timeline.update(markIn=settings["MarkIn"], markOut=settings["MarkOut"])
        save(self.data)
        return True

    def AddRenderJob(self):
        settings = self.data["renderSettings"]
        timeline = self._timeline(self.data["currentTimeline"])
        if timeline is None or not settings.get("TargetDir") or not timeline["clips"]:
            return ""
        extension, arguments = PRESETS[self.data["renderPreset"] or "H.264 Master"]
        ranged = not settings.get("SelectAllFrames", True)
        job = {"JobId": str(uuid.uuid4()), "TimelineName": timeline["name"], "TargetDir": settings["TargetDir"],
               "OutputFilename": (settings.get("CustomName") or timeline["name"]) + extension,
               "Inputs": timeline["clips"], "MarkIn": settings.get("MarkIn") if ranged else None,
               "MarkOut": settings.get("MarkOut") if ranged else None, "Fps": FPS, "Arguments": arguments,
               "JobStatus": "Ready", "CompletionPercentage": 0}
        write_json(job_path(job["JobId"]), job)
        self.data["jobs"].append(job["JobId"])
        save(self.data)
        return job["JobId"]

    def GetRenderJobList(self):
        return self._jobs()

    def StartRendering(self, job_ids, isInteractiveMode=False):
        for job_id in job_ids if isinstance(job_ids, list) else [job_ids]:
            if job_id not in self.data["jobs"]:
                return False
            job = read_json(job_path(job_id))
            job.update(JobStatus="Rendering", CompletionPercentage=0)
            write_json(job_path(job_id), job)
        return True

    def IsRenderingInProgress(self):
        return any(job["JobStatus"] == "Rendering" for job in self._jobs())

    def GetRenderJobStatus(self, job_id):
        if job_id not in self.data["jobs"] or not os.path.exists(job_path(job_id)):
            return {}
        job = read_json(job_path(job_id))
        return {key: job[key] for key in ("JobStatus", "CompletionPercentage", "Error") if key in job}

    def StopRendering(self):
        for job in self._jobs():
            if job["JobStatus"] == "Rendering":
                job["JobStatus"] = "Cancelled"
                write_json(job_path(job["JobId"]), job)

    def DeleteRenderJob(self, job_id):
        if job_id not in self.data["jobs"]:
            return False
        self.data["jobs"].remove(job_id)
        if os.path.exists(job_path(job_id)):
            os.remove(job_path(job_id))
        save(self.data)
        return True

    def RefreshLUTList(self):
        return True


class MediaPool:
    def __init__(self, data):
        self.data = data
        self.current = data["pool"]

    def GetRootFolder(self):
        return Folder(self.data, self.data["pool"])

    def AddSubFolder(self, parent, name):
        folder = {"name": name, "clips": [], "folders": []}
        parent.folder["folders"].append(folder)
        save(self.data)
        return Folder(self.data, folder)

    def SetCurrentFolder(self, folder):
        self.current = folder.folder
        return True

    def ImportMedia(self, paths):
        items = []
        for path in paths:
            if os.path.isfile(path):
                clip = {"path": os.path.abspath(path), "metadata": {}, "color": "", "proxy": ""}
                self.current["clips"].append(clip)
                items.append(MediaPoolItem(self.data, clip))
        save(self.data)
        return items

    def RelinkClips(self, items, folder_path):
        found = {}
        for directory, _, names in os.walk(folder_path):
            for name in names:
                found.setdefault(name, os.path.join(directory, name))
        relinked = True
        for item in items:
            name = os.path.basename(item.clip["path"])
            if name in found:
                item.clip["path"] = found[name]
            else:
                relinked = False
        save(self.data)
        return relinked

    def CreateTimelineFromClips(self, name, clips):
        timeline = {"name": name, "clips": [clip.clip["path"] for clip in clips], "markIn": None, "markOut": None}
        self.data["timelines"].append(timeline)
        self.data["currentTimeline"] = name
        save(self.data)
        return Timeline(self.data, timeline)


class Folder:
    def __init__(self, data, folder):
        self.data = data
        self.folder = folder

    def GetName(self):
        return self.folder["name"]

    def GetClipList(self):
        return [MediaPoolItem(self.data, clip) for clip in self.folder["clips"]]

    def GetSubFolderList(self):
        return [Folder(self.data, folder) for folder in self.folder["folders"]]


class MediaPoolItem:
    def __init__(self, data, clip):
        self.data = data
        self.clip = clip

    def GetClipProperty(self, key=None):
        properties = {"File Path": self.clip["path"], "Clip Name": os.path.basename(self.clip["path"]),
                      "Proxy Media Path": self.clip["proxy"]}
        return properties.get(key, "") if key else properties

    def GetMetadata(self, key=None):
        return self.clip["metadata"].get(key, "") if key else dict(self.clip["metadata"])

    def SetMetadata(self, key, value=None):
        self.clip["metadata"].update(key if isinstance(key, dict) else {key: value})
        save(self.data)
        return True

    def GetClipColor(self):
        return self.clip["color"]

    def SetClipColor(self, color):
        self.clip["color"] = color
        save(self.data)
        return True

    def LinkProxyMedia(self, path):
        if not os.path.isfile(path):
            return False
        self.clip["proxy"] = path
        save(self.data)
        return True


class Timeline:
    def __init__(self, data, timeline):
        self.data = data
        self.timeline = timeline

    def GetName(self):
        return self.timeline["name"]

    def GetMarkInOut(self):
        if self.timeline["markIn"] is None or self.timeline["markOut"] is None:
            return {}
        marks = {"in": self.timeline["markIn"], "out": self.timeline["markOut"]}
        return {"video": marks, "audio": dict(marks)}

    def SetMarkInOut(self, mark_in, mark_out, type="all"):
        self.timeline.update(markIn=mark_in, markOut=mark_out)
        save(self.data)
        return True

    def ClearMarkInOut(self, type="all"):
        return self.SetMarkInOut(None, None)
