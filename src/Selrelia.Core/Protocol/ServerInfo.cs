/*
 * Describes what a server announces about itself, the per-session settings with their defaults,
 * and the data notice derived from those settings. DataNotice.Build reads a SessionSettings and
 * fills localized lines through Loc.S and Loc.F, so the text comes out in whatever language Loc
 * holds at call time. ToText then flattens the lists into one newline-joined notice with headings.
 * InputSignalSettings is shared with InputAggregator, which reads its click-burst thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrelia.Core.Protocol
{
    public class ServerInfo
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Both API numbers default from the Api constants, so a server that sets nothing reports
        /// its own built-in range.
        /// </summary>
        public int ApiVersion { get; set; } = Api.Version;
        public int MinClientApi { get; set; } = Api.MinClientVersion;
        public string ServerVersion { get; set; } = "1.0.0";
        public DateTime Time { get; set; } = DateTime.UtcNow;
        public CaptchaInfo Captcha { get; set; } = new CaptchaInfo();
        public bool Https { get; set; }
        public bool Lan { get; set; }
        public string LicenseNote { get; set; }
    }

    public class CaptchaInfo
    {
        /// <summary>none | turnstile | hcaptcha</summary>
        public string Provider { get; set; } = "none";
        public string SiteKey { get; set; }
    }

    /// <summary>
    /// Everything about an exam or tournament is stored per session, so changing
    /// the defaults later never changes the settings of sessions already created.
    /// </summary>
    public class SessionSettings
    {
        public string Mode { get; set; } = "exam";                 // exam | tournament
        public string Admission { get; set; } = "code";            // open | code | invitation | domain
        public bool AllowNickname { get; set; }
        public bool RequireName { get; set; } = true;
        public bool RequireCode { get; set; }
        /// <summary>
        /// In DataNotice.Build, Anonymous replaces the name, nickname, code and answers lines with
        /// one anonymous line, so RequireName, AllowNickname and RequireCode do not show in the
        /// notice while it is set.
        /// </summary>
        public bool Anonymous { get; set; }

        public int MaxAttempts { get; set; } = 1;
        public string RetakeRule { get; set; } = "best";           // best | last
        public int? DurationMinutes { get; set; }
        public string Navigation { get; set; } = "free";           // free | sequential
        public DateTime? EntryOpensAt { get; set; }
        public DateTime? EntryClosesAt { get; set; }
        public DateTime? DeadlineAt { get; set; }

        public string ResultsRelease { get; set; } = "immediate";  // manual | immediate | at
        public double? PassPercent { get; set; }
        public bool ShowExplanations { get; set; } = true;
        public string Feedback { get; set; } = "after";            // none | after | breakdown

        public bool StrictMode { get; set; }
        public int LeaseSeconds { get; set; } = 45;
        public string Captcha { get; set; } = "off";               // off | risk | always
        public bool AiGuard { get; set; }
        public bool Lan { get; set; }

        /// <summary>
        /// The notice mentions address collection only when IpSignals is on and Lan is off, and
        /// quotes IpRetentionDays in that line rather than under Retention.
        /// </summary>
        public bool IpSignals { get; set; } = true;
        public int IpParticipantThreshold { get; set; } = 4;
        public int IpWindowMinutes { get; set; } = 15;
        public InputSignalSettings Input { get; set; } = new InputSignalSettings();

        public int ResultsRetentionDays { get; set; } = 365;
        public int AttachmentsRetentionDays { get; set; } = 180;
        public int IpRetentionDays { get; set; } = 30;

        public TournamentSettings Tournament { get; set; } = new TournamentSettings();
    }

    public class TournamentSettings
    {
        public int Rounds { get; set; } = 1;
        public string TieBreak { get; set; } = "shared_place";
        public bool PublicNicknames { get; set; } = true;
        public bool ShowPreliminary { get; set; }
    }

    public class InputSignalSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// InputAggregator counts a burst when RapidClickBurst consecutive clicks on the same
        /// target each follow the previous one within RapidClickMs; one unbroken run counts as a
        /// single burst however long it grows.
        /// </summary>
        public int RapidClickBurst { get; set; } = 8;      // in N clicks
        public int RapidClickMs { get; set; } = 400;       // over M milliseconds
        public double RegularityCv { get; set; } = 0.06;   // impossibly even pacing
        public int RegularityMinEvents { get; set; } = 12;
        public int RetentionDays { get; set; } = 30;
    }

    /// <summary>
    /// What one instance actually stores, shown to the person BEFORE data is collected.
    /// </summary>
    public class DataNotice
    {
        public List<string> Collected { get; set; } = new List<string>();
        public List<string> VisibleTo { get; set; } = new List<string>();
        public string Storage { get; set; } = "";
        public List<string> Retention { get; set; } = new List<string>();
        public List<string> NotCollected { get; set; } = new List<string>();
        public string InputSignalsNote { get; set; }

        /// <summary>
        /// Section order is fixed: collected, visible to, storage, retention, not collected. Each
        /// item gets a " • " prefix, and headings are printed even over empty lists. Storage is
        /// appended to its heading on the same line, and a non-null InputSignalsNote adds a blank
        /// line before itself. Headings follow Loc's language at the moment ToText runs.
        /// </summary>
        public string ToText() => string.Join("\n",
            new[] { Loc.S("Что сохраняется:") }
                .Concat(Collected.Select(x => " • " + x))
                .Concat(new[] { Loc.S("Кто видит:") })
                .Concat(VisibleTo.Select(x => " • " + x))
                .Concat(new[] { Loc.S("Где хранится: ") + Storage, Loc.S("Сроки:") })
                .Concat(Retention.Select(x => " • " + x))
                .Concat(new[] { Loc.S("Не собирается:") })
                .Concat(NotCollected.Select(x => " • " + x))
                .Concat(InputSignalsNote == null ? Array.Empty<string>() : new[] { "", InputSignalsNote }));

        /// <summary>
        /// Builds a fresh notice on each call; the storage text is placed as given, and every other
        /// line depends on s.
        /// </summary>
        public static DataNotice Build(SessionSettings s, string storage)
        {
            var n = new DataNotice { Storage = storage };
            if (s.Anonymous)
                n.Collected.Add(Loc.S("имя не запрашивается (анонимный режим); сохраняются ответы, время начала и сдачи"));
            else
            {
                if (s.RequireName) n.Collected.Add(Loc.S("фамилия, имя (отчество)"));
                if (s.AllowNickname) n.Collected.Add(Loc.S("псевдоним (для рейтинга и проектора)"));
                if (s.RequireCode) n.Collected.Add(Loc.S("код участника"));
                n.Collected.Add(Loc.S("ответы, время начала и сдачи, номер попытки"));
            }
            // Added in every mode, anonymous included.
            n.Collected.Add(Loc.S("вложенные скриншоты — только те, что вы сами прикрепили к открытым заданиям"));
            if (s.IpSignals && !s.Lan) n.Collected.Add(Loc.F("сетевой адрес в обезличенном виде (группа) — для проверки совпадений, хранится {0} дн.", s.IpRetentionDays));

            n.VisibleTo.Add(Loc.S("преподаватель и ведущие этой сессии"));
            // With PublicNicknames off the tournament line still appears, followed by a localized
            // hidden marker.
            if (s.Mode == "tournament") n.VisibleTo.Add(Loc.S("рейтинг на проекторе — только псевдонимы") + (s.Tournament.PublicNicknames ? "" : Loc.S(" (скрыто)")));
            n.VisibleTo.Add(Loc.S("администратор сервера видит служебные записи, но не ответы и не сигналы проверки"));

            // Retention lists only results and attachments; the address and input-signal periods
            // appear in their own lines.
            n.Retention.Add(Loc.F("результаты — {0} дн.", s.ResultsRetentionDays));
            n.Retention.Add(Loc.F("вложения — {0} дн.", s.AttachmentsRetentionDays));
            n.NotCollected.AddRange(new[]
            {
                Loc.S("нажатия клавиш и содержимое буфера обмена"),
                Loc.S("что происходит вне окна теста"),
                Loc.S("камера, микрофон, фоновые снимки экрана")
            });
            // The note is set only when input signals are enabled, so ToText prints it only then,
            // with Input.RetentionDays filled in.
            if (s.Input.Enabled)
                n.InputSignalsNote = Loc.F("Включены «сигналы ввода для ручной проверки»: в окне теста фиксируются только агрегаты — серии очень быстрых однотипных кликов, необычно регулярные интервалы, потеря фокуса окна. Видит только преподаватель в закрытом разделе, хранится {0} дн. Сигнал не меняет баллы и ничего не аннулирует автоматически.", s.Input.RetentionDays);
            return n;
        }
    }
}
