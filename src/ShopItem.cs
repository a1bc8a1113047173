/*
 * Describes one shop entry, pairing a display name and an item identifier with a price and an
 * enabled flag. Clone copies every field, and HostConfig seeds five defaults when the list is
 * empty.
 */
using System;

namespace PeakCoinMod
{
    // 商店道具条目：RPC 标识；价格已绑定到该道具名。
    [Serializable]
    public class ShopItem
    {
        public ShopItem Clone()
        {
            return new ShopItem { id = id, name = name, item = item, price = price, enabled = enabled };
        }

        public string id = "";              // 配置里的唯一标识
        public string name = "";            // 显示名
        public string item = "";            // RPC 标识（或可读名）
        public int price = 5;
        public bool enabled = true;
    }
}
