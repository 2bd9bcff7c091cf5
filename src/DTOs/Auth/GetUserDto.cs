/*
 * Data transfer shape for a user: an id, a phone number, a list of business ids and a creation
 * time. The phone number and the list start out empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace RalneRex.Src.DTOs.Auth
{
    public class GetUserDto
    {
        public Guid UserId { get; set; }
        public string PhoneNumber { get; set; } = string.Empty;
        public List<Guid> BusinessIds { get; set; } = new();
        public DateTime CreatedAt { get; set; }
    }
}
