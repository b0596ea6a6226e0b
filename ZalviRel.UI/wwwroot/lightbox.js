// The gallery's module: focusing a tile, and panning the lightbox's image while the pointer is
// down, which reports the final offset back to the component through EndPan.
export function focusById(id) {
    document.getElementById(id)?.focus();
}

export function beginPan(stage, pointerId, startX, startY, panX, panY, scale, component) {
    const image = stage.querySelector("img, video");
    let x = panX;
    let y = panY;
    const move = event => {
        if (event.pointerId !== pointerId) return;
        x = panX + event.clientX - startX;
        y = panY + event.clientY - startY;
        if (image) image.style.transform = `translate(${x}px, ${y}px) scale(${scale})`;
    };
    const end = event => {
        if (event.pointerId !== pointerId) return;
        stage.removeEventListener("pointermove", move);
        stage.removeEventListener("pointerup", end);
        stage.removeEventListener("pointercancel", end);
        stage.releasePointerCapture?.(pointerId);
        component.invokeMethodAsync("EndPan", x, y);
    };
    stage.setPointerCapture?.(pointerId);
    stage.addEventListener("pointermove", move);
    stage.addEventListener("pointerup", end);
    stage.addEventListener("pointercancel", end);
}
