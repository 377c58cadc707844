namespace Dalsavik.Windows.Core;

/// <summary>Domain suffixes that the split-tunnel options send around the tunnel.</summary>
public static class DirectRouting
{
    /// <summary>
    /// Entries have no leading dot or wildcard; some are whole top-level labels, others a
    /// registered domain under one.
    /// </summary>
    public static readonly string[] RussianSuffixes =
    [
        "ru", "su", "xn--p1ai", "yandex.net", "yandex.com", "vk.com", "vk.me", "userapi.com", "mail.ru", "ok.ru",
        "gosuslugi.ru", "sberbank.ru", "tinkoff.ru", "ozon.ru", "wildberries.ru", "avito.ru", "kinopoisk.ru",
    ];

    public static readonly string[] ChinaServiceSuffixes =
    [
        "cn", "baidu.com", "qq.com", "weixin.qq.com", "wechat.com", "taobao.com", "tmall.com", "alipay.com",
        "jd.com", "bilibili.com", "weibo.com", "163.com", "126.com", "douyin.com", "zhihu.com", "alicdn.com",
    ];
}
