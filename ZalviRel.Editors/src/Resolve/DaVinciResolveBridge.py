"""ZalviRel's bridge to DaVinci Resolve's scripting (run by DaVinciResolveBridge.cs).

Usage: python DaVinciResolveBridge.py <command>, with the command's payload as camelCase JSON on
standard input and Resolve's scripting module (DaVinciResolveScript) on PYTHONPATH. Prints one
JSON line: status (ok, notRunning, scriptingUnavailable, busy, error), message, and the command's
fields; the render commands answer in a "render" key.
"""
import json
import os
import sys


def answer(status="ok", message="", **fields):
    print(json.dumps(dict(status=status, message=message, **fields)))


def project_names(manager):
    return manager.GetProjectListInCurrentFolder() or []


def open_project(manager, name):
    """The project of that name when it is the one open in Resolve; None otherwise."""
    project = manager.GetCurrentProject()
    return project if project is not None and project.GetName() == name else None


def all_clips(folder):
    clips = list(folder.GetClipList() or [])
    for child in folder.GetSubFolderList() or []:
        clips += all_clips(child)
    return clips


def clips_by_path(pool):
    return {os.path.normpath(clip.GetClipProperty("File Path")): clip for clip in all_clips(pool.GetRootFolder())}


def timelines(project):
    return [project.GetTimelineByIndex(index) for index in range(1, project.GetTimelineCount() + 1)]


def timeline_marks(timeline):
    marks = (timeline.GetMarkInOut() or {}).get("video") or {}
    return {"name": timeline.GetName(), "markIn": marks.get("in"), "markOut": marks.get("out")}


def restore_marks(project, marks):
    """Puts back the in and out marks the timeline had before its render."""
    if not marks:
        return
    for timeline in timelines(project):
        if timeline.GetName() == marks["name"]:
            if marks.get("markIn") is not None and marks.get("markOut") is not None:
                timeline.SetMarkInOut(marks["markIn"], marks["markOut"])
            else:
                timeline.ClearMarkInOut()


def load_elsewhere(manager, name):
    """Opens the project of that name, unless another project is rendering: then None."""
    current = manager.GetCurrentProject()
    if current is not None and current.GetName() == name:
        return current, current
    if current is not None and current.IsRenderingInProgress():
        return current, None
    return current, manager.LoadProject(name)


def check(resolve, payload):
    answer(message=f"{resolve.GetProductName()} {resolve.GetVersionString()}")


def ensure_project(resolve, request):
    manager = resolve.GetProjectManager()
    name = request["projectName"]
    previous = manager.GetCurrentProject()
    previous_name = previous.GetName() if previous is not None else None
    if previous_name not in (None, name) and previous.IsRenderingInProgress():
        return answer("busy", "Resolve is rendering another project.")

    # The shooting's .drp is taken in when Resolve has no such project or the caller asks for it.
    project_file = request.get("projectFilePath")
    has_file = bool(project_file) and os.path.isfile(project_file)
    known = name in project_names(manager)
    created = imported = False
    if has_file and (request.get("replaceProject") or not known):
        if known:
            if previous_name == name:
                manager.CloseProject(previous)
            manager.DeleteProject(name)
        if not manager.ImportProject(project_file, name):
            return answer("error", f"Resolve could not import {project_file}.")
        imported = True
    elif not known:
        if not manager.CreateProject(name):
            return answer("error", f"Resolve could not create the project {name}.")
        created = True
    project = open_project(manager, name) or manager.LoadProject(name)
    if project is None:
        return answer("error", f"Resolve could not open the project {name}.")

    count = 0
    if not request.get("forRender"):
        count = fill_project(project, request, imported)
        project.SetRenderSettings({"TargetDir": request["renderOutputFolder"]})
        manager.SaveProject()
    if request.get("show", True):
        resolve.OpenPage("media")
    elif previous_name not in (None, name):
        # Made in the background: the project the person had open comes back.
        manager.LoadProject(previous_name)
    answer(importedClipCount=count, projectCreated=created, projectImported=imported)


def fill_project(project, request, imported):
    """Imports each bin's missing files into its Media Pool folder, relinks, links proxies and seeds marks."""
    pool = project.GetMediaPool()
    root = pool.GetRootFolder()
    present = clips_by_path(pool)
    added = set()
    for bin in request["bins"]:
        folder = next((child for child in root.GetSubFolderList() or [] if child.GetName() == bin["name"]), None) \
            or pool.AddSubFolder(root, bin["name"])
        missing = [path for path in bin["filePaths"] if os.path.normpath(path) not in present]
        if not missing:
            continue
        pool.SetCurrentFolder(folder)
        for clip in pool.ImportMedia(missing) or []:
            path = os.path.normpath(clip.GetClipProperty("File Path"))
            present[path] = clip
            added.add(path)

    relink = request.get("relinkFolder")
    if imported and relink:
        offline = [clip for path, clip in present.items() if not os.path.exists(path)]
        if offline and pool.RelinkClips(offline, relink):
            present = clips_by_path(pool)
    for proxy in request.get("proxies") or []:
        clip = present.get(os.path.normpath(os.path.join(relink or "", proxy["clipPath"])))
        if clip is not None:
            clip.LinkProxyMedia(proxy["proxyPath"])
    for seed in request.get("seeds") or []:
        path = os.path.normpath(seed["filePath"])
        clip = present.get(path)
        if clip is not None and (request.get("seedExisting") or path in added):
            clip.SetMetadata({"Rating": seed["rating"] or "", "Good Take": seed["tag"] or "", "Keywords": seed["keywords"] or ""})
            if seed["clipColor"]:
                clip.SetClipColor(seed["clipColor"])
    return len(added)


def rename_project(resolve, request):
    manager = resolve.GetProjectManager()
    old, new = request["oldName"], request["newName"]
    if old not in project_names(manager):
        return answer(message=f"Resolve holds no project {old}.")
    previous, project = load_elsewhere(manager, old)
    if project is None:
        return answer("busy", "Resolve is rendering another project.")
    if not project.SetName(new):
        return answer("error", f"Resolve could not rename the project {old} to {new}.")
    manager.SaveProject()
    if previous is not None and previous is not project:
        manager.LoadProject(previous.GetName())
    answer()


def read_marks(resolve, request):
    project = open_project(resolve.GetProjectManager(), request["projectName"])
    if project is None:
        return answer(projectOpen=False)
    clips = []
    for clip in all_clips(project.GetMediaPool().GetRootFolder()):
        metadata = clip.GetMetadata() or {}
        clips.append({
            "filePath": clip.GetClipProperty("File Path"),
            "rating": metadata.get("Rating", ""),
            "tag": metadata.get("Good Take", ""),
            "keywords": metadata.get("Keywords", ""),
            "clipColor": clip.GetClipColor() or "",
        })
    answer(projectOpen=True, clips=clips)


def project_modified(resolve, request):
    # Resolve's scripting tells no time a project changed, so none is answered: every backup exports.
    answer(projectOpen=open_project(resolve.GetProjectManager(), request["projectName"]) is not None)


def export_project(resolve, request):
    manager = resolve.GetProjectManager()
    name, path = request["projectName"], request["projectFilePath"]
    if name not in project_names(manager):
        return answer("error", f"Resolve holds no project {name}.")
    if open_project(manager, name) is not None:
        manager.SaveProject()
    os.makedirs(os.path.dirname(path), exist_ok=True)
    if not manager.ExportProject(name, path, False):
        return answer("error", f"Resolve could not export the project {name} to {path}.")
    answer(projectOpen=open_project(manager, name) is not None)


def reload_project(resolve, request):
    manager = resolve.GetProjectManager()
    project = open_project(manager, request["projectName"])
    if project is None:
        return answer(projectOpen=False)
    manager.SaveProject()
    manager.CloseProject(project)
    manager.LoadProject(request["projectName"])
    answer(projectOpen=True)


def refresh_materials(resolve, payload):
    project = resolve.GetProjectManager().GetCurrentProject()
    if project is not None:
        project.RefreshLUTList()
    answer()


def render_options(resolve, request):
    project = open_project(resolve.GetProjectManager(), request["projectName"])
    if project is None:
        return answer(render={"projectOpen": False, "currentTimeline": None, "timelines": [], "presets": []})
    current = project.GetCurrentTimeline()
    answer(render={
        "projectOpen": True,
        "currentTimeline": current.GetName() if current is not None else None,
        "timelines": [timeline_marks(timeline) for timeline in timelines(project)],
        "presets": list(project.GetRenderPresetList() or []),
    })


def render_start(resolve, request):
    project = open_project(resolve.GetProjectManager(), request["projectName"])
    if project is None:
        return answer("error", f"The project {request['projectName']} is not open in Resolve.")
    if project.IsRenderingInProgress():
        return answer("busy", "Resolve is rendering.")
    timeline = next((timeline for timeline in timelines(project) if timeline.GetName() == request["timelineName"]), None)
    if timeline is None:
        return answer("error", f"The timeline {request['timelineName']} is not in the project.", render={"reason": "timeline_missing"})
    if not project.LoadRenderPreset(request["presetName"]):
        return answer("error", f"The render preset {request['presetName']} is not in Resolve.", render={"reason": "preset_missing"})
    project.SetCurrentTimeline(timeline)
    marks = timeline_marks(timeline)
    settings = {"TargetDir": request["targetDir"], "CustomName": request["fileName"], "SelectAllFrames": True}
    if request.get("markIn") is not None and request.get("markOut") is not None:
        settings.update(SelectAllFrames=False, MarkIn=request["markIn"], MarkOut=request["markOut"])
    project.SetRenderSettings(settings)
    job = project.AddRenderJob()
    if not job or not project.StartRendering([job]):
        restore_marks(project, marks)
        return answer("error", "Resolve could not start the render.")
    entry = next((entry for entry in project.GetRenderJobList() or [] if entry.get("JobId") == job), {})
    answer(render={"jobId": job, "outputFileName": entry.get("OutputFilename"), "marks": marks})


def render_status(resolve, request):
    project = open_project(resolve.GetProjectManager(), request["projectName"])
    status = project.GetRenderJobStatus(request["jobId"]) if project is not None else None
    if not status:
        return answer(render={"state": "missing"})
    state = {"Complete": "complete", "Cancelled": "cancelled", "Failed": "failed"}.get(status.get("JobStatus"), "rendering")
    if state != "rendering":
        restore_marks(project, request.get("marks"))
    answer(render={"state": state, "percent": int(status.get("CompletionPercentage") or 0), "error": status.get("Error")})


def render_stop(resolve, request):
    project = open_project(resolve.GetProjectManager(), request["projectName"])
    if project is not None:
        if project.IsRenderingInProgress():
            project.StopRendering()
        project.DeleteRenderJob(request["jobId"])
        restore_marks(project, request.get("marks"))
    answer()


def quit_resolve(resolve, payload):
    resolve.Quit()
    answer()


COMMANDS = {
    "check": check,
    "ensure-project": ensure_project,
    "rename-project": rename_project,
    "read-marks": read_marks,
    "project-modified": project_modified,
    "export-project": export_project,
    "reload-project": reload_project,
    "refresh-materials": refresh_materials,
    "render-options": render_options,
    "render-start": render_start,
    "render-status": render_status,
    "render-stop": render_stop,
    "quit": quit_resolve,
}


def main():
    command = sys.argv[1]
    payload = json.load(sys.stdin)
    try:
        import DaVinciResolveScript
    except ImportError as error:
        return answer("scriptingUnavailable", f"Resolve's scripting module could not be loaded: {error}")
    resolve = DaVinciResolveScript.scriptapp("Resolve")
    if resolve is None:
        return answer("scriptingUnavailable", "Resolve refused the scripting connection; external scripting must be set to Local.")
    if command not in COMMANDS:
        return answer("error", f"Unknown command {command}.")
    try:
        COMMANDS[command](resolve, payload)
    except Exception as error:
        answer("error", f"{command}: {error}")


if __name__ == "__main__":
    main()
