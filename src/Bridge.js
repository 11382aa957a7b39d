// Injected into every document by PlayerWindow, which replaces __ORIGIN__ and __PATH__ with the
// player entry's origin and path. Only the player page itself posts the heartbeat that the
// watchdog waits for.
(function (origin, path) {
    if (location.origin !== origin || location.pathname !== path || !window.chrome || !window.chrome.webview) return;
    var beat = function () { window.chrome.webview.postMessage("heartbeat"); };
    beat();
    setInterval(beat, 5000);
})(__ORIGIN__, __PATH__);
