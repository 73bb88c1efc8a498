// What the offline preview shows, made from the launcher's mount configuration (simulated data).
window.RalteVelIPhoneRadarPreviewModel = {
  create(config) {
    return {
      mode: config.mode,
      deviceName: config.deviceName,
      room: '房间 ' + config.roomId,
      radar: config.radar.map(item => ({ id: item.id, name: item.name }))
    };
  }
};
