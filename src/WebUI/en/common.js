// Script helpers shared by the pages: the functions the program calls through the WebBrowser
// (InvokeScript) and the registry of each page's models by domain. Written for the IE8 engine the
// program sets (no addEventListener, no getElementsByClassName).
var Domains = {};

function $id(id) { return document.getElementById(id); }

// Model methods receive JSON text; an empty value or null stands for no data.
function parse(json) {
    if (json === null || json === undefined || json === '') return null;
    return window.JSON ? JSON.parse(json) : eval('(' + json + ')');
}

// The settings come back either as plain values or as the stored settings' objects with Value.
function val(x) { return (x !== null && typeof x === 'object' && 'Value' in x) ? x.Value : x; }

function esc(text) {
    return String(text === null || text === undefined ? '' : text)
        .replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
}

function show(id, visible) { var e = $id(id); if (e) e.style.display = visible ? '' : 'none'; }

function callObjectMethodOnDomain(domain, objectName, method, json) {
    var model = Domains[domain] && Domains[domain][objectName];
    if (model && model[method]) model[method](json);
}

function SetElementInnerHtml(id, value) { var e = $id(id); if (e) e.innerHTML = value; }

// The value is a script literal ("'none'", "''", "true"); the property may be a path ("style.display").
function SetElementProperty(id, property, value) {
    var e = $id(id);
    if (!e) return;
    var parts = property.split('.');
    for (var i = 0; i < parts.length - 1; i++) e = e[parts[i]];
    e[parts[parts.length - 1]] = eval('(' + value + ')');
}

function SetElementPropertyByClassName(className, property, value) {
    var list = document.querySelectorAll('.' + className);
    for (var i = 0; i < list.length; i++) {
        try { list[i].style[property] = value; } catch (ex) { }
    }
}

function setSprite(id, progress, progress2, direction) {
    var e = $id(id.replace('#', ''));
    if (e) e.innerHTML = progress + '%';
}

function HideAllPopups() {
    var list = document.querySelectorAll('.popup');
    for (var i = 0; i < list.length; i++) list[i].style.display = 'none';
    show('popupShadow', false);
}

window.onerror = function (message, url, line) {
    try { window.external.OnJavaScriptError(message + ' (' + url + ':' + line + ')'); } catch (ex) { }
};
