// Injected after the bridge script on every app page. The window is frameless, so thin zones along its edges
// start a resize through the bridge; they are hidden while the window is maximized or fullscreen.
(() => {
    const bridge = window.ZaltatiaDesktopBridge;
    if (!bridge || window.top !== window) return;
    const size = '6px', zones = [];
    const edges = { left: 'top:0;bottom:0;left:0;width:' + size, right: 'top:0;bottom:0;right:0;width:' + size,
        top: 'left:0;right:0;top:0;height:' + size, bottom: 'left:0;right:0;bottom:0;height:' + size,
        'top-left': 'top:0;left:0;width:' + size + ';height:' + size, 'top-right': 'top:0;right:0;width:' + size + ';height:' + size,
        'bottom-left': 'bottom:0;left:0;width:' + size + ';height:' + size, 'bottom-right': 'bottom:0;right:0;width:' + size + ';height:' + size };
    const cursors = { left: 'ew', right: 'ew', top: 'ns', bottom: 'ns', 'top-left': 'nwse', 'bottom-right': 'nwse', 'top-right': 'nesw', 'bottom-left': 'nesw' };
    const add = () => {
        for (const edge of Object.keys(edges)) {
            const zone = document.createElement('div');
            zone.style.cssText = 'position:fixed;z-index:2147483647;' + edges[edge] + ';cursor:' + cursors[edge] + '-resize';
            zone.addEventListener('mousedown', e => { if (e.button === 0) { e.preventDefault(); bridge.call('windowResize', { edge }).catch(() => {}); } });
            document.documentElement.appendChild(zone);
            zones.push(zone);
        }
    };
    window.addEventListener('zaltatiaDesktop:windowStateChanged', e => {
        const hidden = !!(e.detail && (e.detail.maximized || e.detail.fullscreen));
        for (const zone of zones) zone.style.display = hidden ? 'none' : '';
    });
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', add); else add();
})();
