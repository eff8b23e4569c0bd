/*
 * Plain data types for support threads: a request with its messages, the messages themselves, and
 * fill records that carry a key, label, old and new value and a status. Only SupportRequestInfo
 * has logic. Its constructor starts Messages as an empty list, and IsOpen, IsGeneral and KindTitle
 * are derived from the exact strings "open" and "general".
 */
using System;
using System.Collections.Generic;

namespace BraroVel.App.Services
{
    // داده‌های درخواست پشتیبانی: رشته‌ها، پیام‌ها و پر کردن خودکار فیلدهای برنامه.

    public class SupportRequestInfo
    {
        public SupportRequestInfo()
        {
            Messages = new List<SupportMsg>();
        }

        public int Id { get; set; }
        public string Title { get; set; }
        public string Kind { get; set; }
        public string Status { get; set; }
        public string AgentName { get; set; }
        public int LastSeq { get; set; }
        public int Unread { get; set; }             // پیام‌های خوانده‌نشده
        public List<SupportMsg> Messages { get; set; }    // پیام‌های این رشته
        /// <summary>
        /// The comparisons are case-sensitive, so "Open" counts as not open, and any Kind other
        /// than "general", including null, gets the detailed-support title.
        /// </summary>
        public bool IsOpen { get { return Status == "open"; } }
        public bool IsGeneral { get { return Kind == "general"; } }
        public string KindTitle { get { return IsGeneral ? "پشتیبانی کلی" : "پشتیبانی جزئی"; } }
    }

    public class SupportMsg
    {
        public int Seq { get; set; }
        public string From { get; set; }
        public string AgentName { get; set; }
        public string Text { get; set; }
        public DateTime? AtUtc { get; set; }
        public List<string> Files { get; set; }
        public int FillCount { get; set; }
    }

    public class SupportFillInfo
    {
        public int RequestId { get; set; }
        public int Seq { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
        public string Old { get; set; }
        public string Status { get; set; }
        public bool Reported { get; set; }
    }
}
