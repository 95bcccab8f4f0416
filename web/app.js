// Lógica de la página del launcher (recurso CyteBex.Web.app.js): envía cada acción al formulario
// con chrome.webview.postMessage y muestra los mensajes que el formulario devuelve (action/type/cmd).
(function () {
    var webview = window.chrome && window.chrome.webview;
    function $(id) { return document.getElementById(id); }
    function post(action, fields) {
        var message = Object.assign({ action: action }, fields || {});
        if (webview) webview.postMessage(message);
    }
    function text(id, value) { $(id).textContent = value == null ? "" : String(value); }
    function mb(bytes) { return (Number(bytes || 0) / 1048576).toFixed(0) + " MB"; }
    function num(value, digits) { return Number(value || 0).toFixed(digits); }

    var toastTimer = null;
    function toast(message, type) {
        if (!message) return;
        var box = $("toast");
        box.textContent = message;
        box.className = type || "info";
        box.hidden = false;
        clearTimeout(toastTimer);
        toastTimer = setTimeout(function () { box.hidden = true; }, 6000);
    }
    function progress(percent, message) {
        $("progress").value = Math.max(0, Math.min(100, Number(percent || 0)));
        text("progressText", message);
    }
    function showUser(user) {
        $("loginForm").hidden = !!user;
        $("loggedIn").hidden = !user;
        text("currentUser", user);
        text("loginMessage", "");
    }
    function readSettings() {
        return {
            displayMode: $("displayMode").value,
            resolution: $("resolution").value.trim(),
            fpsLimit: parseInt($("fpsLimit").value, 10) || 60,
            perfMaster: $("perfMaster").checked,
            perfClouds: $("perfClouds").checked,
            perfHeatHaze: $("perfHeatHaze").checked,
            launchDiscordRpc: $("launchDiscordRpc").checked
        };
    }
    function applySettings(json) {
        var s;
        try { s = typeof json === "string" ? JSON.parse(json) : json; } catch (e) { return; }
        if (!s) return;
        if (s.displayMode) $("displayMode").value = s.displayMode;
        if (s.resolution) $("resolution").value = s.resolution;
        if (s.fpsLimit) $("fpsLimit").value = s.fpsLimit;
        ["perfMaster", "perfClouds", "perfHeatHaze", "launchDiscordRpc"].forEach(function (key) {
            if (typeof s[key] === "boolean") $(key).checked = s[key];
        });
    }

    document.querySelectorAll("[data-action]").forEach(function (button) {
        button.addEventListener("click", function () { post(button.dataset.action); });
    });
    document.querySelectorAll("[data-url]").forEach(function (button) {
        button.addEventListener("click", function () { post("openUrl", { url: button.dataset.url }); });
    });
    $("titlebar").addEventListener("mousedown", function (e) {
        if (e.button === 0 && e.target.tagName !== "BUTTON") post("startDrag");
    });
    $("btnLogin").addEventListener("click", function () {
        post("login", { username: $("username").value.trim(), remember: $("remember").checked });
    });
    $("btnSetPath").addEventListener("click", function () { post("setGamePath", { path: $("gamePath").value.trim() }); });
    $("safeMode").addEventListener("change", function () { post("setSafeMode", { enabled: $("safeMode").checked }); });
    $("btnSaveSettings").addEventListener("click", function () { post("saveAllSettings", { settings: readSettings() }); });

    var handlers = {
        statusUpdate: function (m) {
            $("serverDot").className = m.serverOnline ? "dot on" : "dot";
            text("serverState", m.serverOnline ? "En línea" : "Fuera de línea");
            text("players", (m.players || 0) + "/" + (m.maxPlayers || 0));
            text("filesStatus", !m.gameDirValid ? "Carpeta de GTA no válida" : m.filesVerified ? "Verificados" : m.status);
            text("integrity", m.integrity);
            text("version", m.version);
            text("freeSpace", mb(m.freeSpace));
            if (document.activeElement !== $("gamePath")) $("gamePath").value = m.gamePath || "";
            $("safeMode").checked = !!m.safeMode;
            text("enbState", m.enbInstalled ? "instalado" : "no instalado");
            if (m.savedUser && !$("username").value) $("username").value = m.savedUser;
            applySettings(m.settings);
        },
        downloadProgress: function (m) {
            progress(m.progress, m.message || (m.stage + " · " + num(m.downloaded, 1) + " de " + num(m.total, 1) + " MB · " + num(m.speed, 1) + " MB/s · " + m.eta));
        },
        screenshotsList: function (m) {
            text("screenCount", m.count);
            var list = $("screenList");
            list.innerHTML = "";
            (m.screenshots || []).forEach(function (shot) {
                var item = document.createElement("li");
                var image = document.createElement("img");
                image.src = shot.url;
                image.alt = shot.name;
                var remove = document.createElement("button");
                remove.textContent = "Borrar";
                remove.addEventListener("click", function () { post("deleteScreenshot", { fileName: shot.name }); });
                item.append(image, " " + shot.name + " · " + shot.date + " · " + shot.size + " ", remove);
                list.appendChild(item);
            });
        },
        newsUpdate: function (m) {
            var list = $("newsList");
            list.innerHTML = "";
            (Array.isArray(m.news) ? m.news : (m.news && m.news.news) || []).forEach(function (entry) {
                var item = document.createElement("li");
                var title = document.createElement("b");
                title.textContent = entry.titulo || entry.title || "";
                item.append(title, " " + (entry.fecha || entry.date || ""), document.createElement("br"), entry.texto || entry.text || "");
                list.appendChild(item);
            });
        },
        toast: function (m) { toast(m.message, m.type); },
        loginResult: function (m) {
            if (m.ok) showUser(m.user || m.name);
            else text("loginMessage", m.message || "No se pudo iniciar sesión.");
        },
        loggedOut: function () { showUser(null); },
        autoLoginPending: function (m) { text("loginMessage", "Iniciando sesión como " + m.name + "…"); },
        autoLoginFailed: function (m) {
            $("username").value = m.name || "";
            text("loginMessage", "No se pudo iniciar sesión automáticamente.");
        },
        enbStatus: function (m) { text("enbState", m.installed ? "instalado" : "no instalado"); },
        enbProgress: function (m) {
            progress(m.percent, "ENB · " + m.stage + (m.detail ? " · " + m.detail : m.speedMbps ? " · " + num(m.speedMbps, 1) + " MB/s" : ""));
        },
        enbResult: function (m) {
            toast(m.message, m.ok ? "success" : "error");
            if (typeof m.installed === "boolean") text("enbState", m.installed ? "instalado" : "no instalado");
        },
        cacheCleared: function (m) { toast(m.message, "success"); },
        cefRepairResult: function (m) { toast(m.message, m.success ? "success" : "error"); },
        installPlan: function (m) {
            text("installPlan", m.ok ? m.message + " " + m.path + " · libre " + mb(m.freeBytes) + " · necesario " + mb(m.requiredBytes) : m.message);
        },
        downloadError: function (m) { toast(m.message || m.error, "error"); progress(0, m.message || m.error); },
        downloadCancelled: function () { toast("Descarga cancelada.", "info"); progress(0, "Descarga cancelada."); },
        downloadComplete: function () { toast("Instalación terminada. Ya puedes jugar.", "success"); progress(100, "Instalación terminada."); },
        operationProgress: function (m) { progress(m.percent, m.message); },
        operationFinished: function () { text("progressText", ""); },
        launchStage: function (m) { text("launchStage", m.message + " (" + (m.percent || 0) + "%)"); },
        launchFailed: function (m) { toast(m.message, "error"); text("launchStage", m.message); $("btnPlay").disabled = false; },
        gameLaunched: function () { text("launchStage", "Juego en marcha."); $("btnPlay").disabled = true; },
        gameClosed: function () { text("launchStage", "El juego se cerró."); $("btnPlay").disabled = false; }
    };

    if (webview) {
        webview.addEventListener("message", function (e) {
            var m = e.data;
            if (typeof m === "string") { try { m = JSON.parse(m); } catch (x) { return; } }
            var handler = m && handlers[m.action || m.type || m.cmd];
            if (handler) handler(m);
        });
    }
    post("ready");
    post("getNews");
    post("getScreenshots");
    post("checkEnbStatus");
})();
