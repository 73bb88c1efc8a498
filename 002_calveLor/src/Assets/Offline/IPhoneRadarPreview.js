// Draws the preview model into #preview-root; mount returns the status the launcher waits for.
window.RalteVelIPhoneRadarPreview = {
  mount(config) {
    const model = window.RalteVelIPhoneRadarPreviewModel.create(config);
    const element = (tag, text) => Object.assign(document.createElement(tag), { textContent: text });
    const radar = document.createElement('ul');
    radar.id = 'iphone-radar-tools';
    radar.append(...model.radar.map(item => Object.assign(element('li', item.name), { id: item.id })));
    document.getElementById('preview-root').replaceChildren(element('h1', model.deviceName), element('p', model.room), radar);
    return { status: 'ready', mode: model.mode };
  },
  dispose() {
    document.getElementById('preview-root').replaceChildren();
  }
};
