/*
 * Data shapes for a signed-in user and their VIP status. VipInfo maps snake_case JSON keys through
 * JsonPropertyName attributes. UserInfo has no such attributes, so its properties bind under their
 * own names, and it nests a VipInfo.
 */
using System.Text.Json.Serialization;

namespace QuaveZo
{
    public class VipInfo
    {
        [JsonPropertyName("is_vip")]
        public bool IsVip { get; set; }
        
        [JsonPropertyName("user_type")]
        public int UserType { get; set; }
        
        [JsonPropertyName("vip_type_name")]
        public string? VipTypeName { get; set; }
        
        [JsonPropertyName("vip_status")]
        public string? VipStatus { get; set; }
        
        [JsonPropertyName("expiration_time")]
        public string? ExpirationTime { get; set; }
        
        /// <summary>
        /// ExpirationTime and ExpireDate map different keys, so whichever one the response carries
        /// is filled and the other stays null.
        /// </summary>
        [JsonPropertyName("expire_date")]
        public string? ExpireDate { get; set; }  // 兼容客户端API的字段名
        
        /// <summary>
        /// When these numeric keys, or is_vip, are absent, they keep their defaults of 0 and false.
        /// </summary>
        [JsonPropertyName("remaining_days")]
        public int RemainingDays { get; set; }
        
        [JsonPropertyName("duration_days")]
        public int DurationDays { get; set; }
    }

    public class UserInfo
    {
        public int UserId { get; set; }
        public string? Username { get; set; }
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public string? Token { get; set; }
        public VipInfo? VipInfo { get; set; }
        public string? LoginType { get; set; }
        
        // 设备冲突相关字段
        public bool DeviceConflict { get; set; }
        public string? ConflictMessage { get; set; }
    }
}
