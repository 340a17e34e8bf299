// Browser helpers of the voice page: storage of a rewrite in progress, scrolling to a pattern,
// and saving the voice print as a file.

export function loadItem(key) {
    try { return window.localStorage.getItem(key); } catch { return null; }
}

export function saveItem(key, text) {
    try { window.localStorage.setItem(key, text); return true; } catch { return false; }
}

export function removeItem(key) {
    try { window.localStorage.removeItem(key); return true; } catch { return false; }
}

// Brings the element into view and flashes it for two seconds; false when there is none.
export function scrollToAndFlash(elementID) {
    const el = document.getElementById(elementID);
    if (!el) return false;
    el.scrollIntoView({ behavior: "smooth", block: "center" });
    const outline = el.style.outline;
    el.style.outline = "3px solid #ffc107";
    setTimeout(() => { el.style.outline = outline; }, 2000);
    return true;
}

export function downloadTextFile(fileName, text) {
    const url = URL.createObjectURL(new Blob([text], { type: "text/markdown;charset=utf-8" }));
    const a = document.createElement("a");
    a.href = url;
    a.download = fileName;
    document.body.appendChild(a);
    a.click();
    a.remove();
    URL.revokeObjectURL(url);
}
