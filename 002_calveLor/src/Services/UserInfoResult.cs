using calveLor.Models;

namespace calveLor.Services;

/// <summary>个人中心数据：账号、余额与账户拥有的设备。</summary>
public sealed record UserInfoResult(
    string Account,
    int Balance,
    IReadOnlyList<DevicePreviewModel> OwnedDevices
);
