/*
 * Drives the chat window. It keeps the transcript, turns a typed question and any attached
 * screenshots into a trimmed history for a streaming backend, and reveals the reply a few words at
 * a time on a dispatcher timer. Send, Retry and CaptureScreen all lead to StartAnswer, which
 * launches Run. Run streams through Reply into Receive, and either RevealStep or FinishStream ends
 * in CompleteAnswer, which settles the allowance, notices and saving. A crisis check runs on the
 * typed text before anything leaves the device, on screenshot text, and on a marker the model may
 * return; any of these can switch on a stored safety mode that changes the system prompt. The
 * generation and captureGeneration counters let Stop and Clear make async work still in flight
 * drop its results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace FenneFen;

// View model for the chat window.
public sealed class ChatModel : Observable
{
    // Older turns leave the history sent to the AI once this much is already there.
    public const int HistoryCharacterBudget = 22_000;

    // One "Show earlier" tap brings back this many.
    public const int PageSize = 60;

    // The conversation sent to the AI is capped at this many messages.
    public const int HistoryMessageLimit = 38;

    // A screenshot frames the retry when someone asks again within this long of the first question.
    public const double ScreenshotCarryWindow = 300;

    // The date the reminder last went out.
    public const string AiReminderKey = "chat.aiReminderAt";

    // The date of the message before this one: the newest always counts, so this lags by one.
    public const string LastMessageKey = "chat.lastMessageAt";

    // Whether the chat answers in safety mode after a crisis came up.
    public const string SafetyModeKey = "chat.safetyMode";

    // How often the reminder repeats within one conversation.
    public const double AiReminderEvery = 3 * 60 * 60;

    // A chat this long apart from the previous message counts as starting a new one.
    public const double SessionGap = 30 * 60;

    /// <summary>
    /// Added once, as a transcript marker, after an answer for which the backend reported that high
    /// effort fell back. notedEffortFallback keeps it from repeating until the effort is changed or
    /// the chat is cleared.
    /// </summary>
    public const string HighEffortUsedUpNote =
        "High effort is used up for today, so this answer used Medium";

    /// <summary>
    /// CompleteAnswer uses this when the reply ended with no text and no other notice was already
    /// set.
    /// </summary>
    public const string EmptyReplyNotice =
        "I didn't get an answer back that time. Try again.";

    /// <summary>
    /// CaptureAsync shows this when the capture throws, unless Clear has moved captureGeneration on
    /// in the meantime.
    /// </summary>
    public const string CaptureFailedNotice = "That screenshot didn't work. Try again.";

    /// <summary>
    /// Send shows this when the fitted images together exceed 2,800,000 bytes. The input and
    /// attachments are left as they were, so the user can remove one and try again.
    /// </summary>
    public const string ScreenshotsTooBig =
        "Those screenshots are too big to send together. Remove one, then send again.";

    /// <summary>
    /// StartAnswer and Run compare the neighbouring message's text with this string, so the line is
    /// never inserted twice in a row.
    /// </summary>
    private const string CrisisLine =
        "If this is weighing on you or someone you know, you can call or text 988 or text HOME to 741741, free, any time.";

    /// <summary>
    /// CompleteAnswer leaves this notice as it is, without the extra help-line sentence, because it
    /// already names the lines.
    /// </summary>
    private const string RefusedNotice =
        "I can't help with that one. If something's weighing on you, call or text 988, or text HOME to 741741, free, any time.";

    /// <summary>
    /// While images are being sent, MakeRequest uses this in place of assistant replies that follow
    /// a screenshot question, and collapses runs of them into one.
    /// </summary>
    private const string EarlierReplyLeftOut =
        "[My earlier reply is left out here: it was about an older screenshot and may have misread it. I read the newest screenshot afresh.]";

    private readonly AppSettings settings;
    private readonly string storePath;
    private List<ChatMessage> messages;
    private bool isBusy;
    private int focusToken;
    private HeaderTip headerTip;
    private double scrollTop;
    /// <summary>
    /// The lowest remaining count the backend reported during the current answer. CompleteAnswer
    /// syncs it into the local allowance and then clears it.
    /// </summary>
    private int? serverRemaining;
    /// <summary>
    /// Set when the stream reports a refusal. While it is set, CompleteAnswer does not count an
    /// answer against the allowance.
    /// </summary>
    private bool answerRefused;
    /// <summary>
    /// The server day and tier taken when the request starts. A later sync then applies to the day
    /// and tier the question was asked under, even if the tier setting changes mid-stream.
    /// </summary>
    private (string Day, PremiumTier Tier)? serverStamp;
    /// <summary>
    /// The images of the last screenshot question, the board reads started for them at send time,
    /// and when they were taken. They are used to carry screenshots over to a follow-up question
    /// and to reuse the reads. A crisis clears them.
    /// </summary>
    private (List<byte[]> Images, List<Task<BoardRead>> Reads, DateTime Taken)? lastShots;
    /// <summary>
    /// Set by the stream for the current answer only. CompleteAnswer reads it and then resets it.
    /// </summary>
    private bool effortFellBack;
    /// <summary>
    /// Keeps the fallback note to a single showing. NoteEffortChange and Clear reset it.
    /// </summary>
    private bool notedEffortFallback;
    private CancellationTokenSource streamTask;
    /// <summary>
    /// Non-null while words are being revealed. FinishStream checks it to decide whether to
    /// complete now or let RevealStep finish after draining.
    /// </summary>
    private DispatcherTimer revealTimer;
    /// <summary>
    /// Set once Run has handed over the final text. It lets NextWord release an unfinished tail and
    /// lets RevealStep complete the answer.
    /// </summary>
    private bool streamFinished;
    /// <summary>
    /// The placeholder assistant message that revealed words go into. Stop, Clear, Escalate and
    /// CompleteAnswer clear it.
    /// </summary>
    private Guid? answerID;
    /// <summary>
    /// The question being answered, so its Held or Unanswered flags can be set when the answer
    /// ends.
    /// </summary>
    private Guid? questionID;
    /// <summary>
    /// A failure notice waiting to be appended after the answer. CompleteAnswer adds it and then
    /// clears it.
    /// </summary>
    private string trailingNotice;
    /// <summary>
    /// Bumped by StartAnswer, Stop, Clear and the crisis path in Receive. Async work captures the
    /// value and quits once it no longer matches.
    /// </summary>
    private int generation;
    /// <summary>
    /// Only Clear bumps this, so a capture that is in flight when the chat is cleared attaches
    /// nothing and shows no failure.
    /// </summary>
    private int captureGeneration;
    private IDisposable dayTimer;

    private string input = "";
    private bool isPresented = true;
    private List<ScreenShot> attachments = new();
    /// <summary>
    /// Text received but not yet shown. RevealStep moves words from here into the answer message.
    /// </summary>
    private string pending = "";
    /// <summary>
    /// Text held back from a reply that isn't shown live. It is kept here so FlaggedByAI can still
    /// see a crisis marker in it.
    /// </summary>
    private string drafting = "";
    /// <summary>
    /// Whether the trailing notice gets a Retry action. Run sets it to false for failures that
    /// retrying can't fix.
    /// </summary>
    private bool trailingRetry = true;

    // How long ago a carried-over screenshot was taken, ahead of the question it frames.
    public static string CarriedScreenshotPrefix(double age, int count = 1)
    {
        // Integer division rounds down. For example, an age of 150 seconds gives 2 and reads "2
        // minutes ago", while 59 seconds gives 0 and reads "less than a minute ago".
        int minutes = (int)(age / 60);
        string when = minutes < 1 ? "less than a minute ago"
            : minutes == 1 ? "1 minute ago"
            : $"{minutes} minutes ago";
        if (count > 1)
            return $"[These are my {count} screenshots from {when}; the screen may have changed since] ";
        return "[This is my screenshot from " + when + "; the screen may have changed since] ";
    }

    public static string SharedScreenshotPrefix(int count)
    {
        // A count of zero or one both read as a single screenshot.
        if (count <= 1) return "[Shared a screenshot] ";
        return $"[Shared {count} screenshots] ";
    }

    public static string LimitReply(PremiumTier tier)
    {
        // Only Lite gets its own wording; any other tier that reaches this point gets the
        // three-answers wording.
        if (tier == PremiumTier.Lite)
            return $"That's my {20} answers for today. I'll be fresh again tomorrow, or Premium makes chat unlimited.";
        return $"That's my three answers for today. I'll be fresh again tomorrow, or Premium Lite gives {20} a day and Premium makes chat unlimited.";
    }

    // At the bottom the next reply follows as it grows; scroll up to leave it put.
    public bool FollowsLatest { get; set; } = true;

    /// <summary>
    /// Called once per answer, in StartAnswer, so swapping the backend takes effect from the next
    /// answer.
    /// </summary>
    public Func<ChatBackend> MakeBackend { get; set; } = () => ChatBackends.Current;

    // Takes the screenshot; the host may be showing the system's picker meanwhile.
    public Func<PixelPoint?, Task<ScreenShot>> Capture { get; set; } = ScreenCapture.Capture;

    // Reads the text on a screenshot, for the crisis check.
    public Func<byte[], IReadOnlyList<string>> ReadScreenText { get; set; } = ScreenCapture.TextLines;

    // How long the send waits for that OCR at most. Longer reads look hung.
    public TimeSpan ScreenReadLimit { get; set; } = TimeSpan.FromSeconds(5);

    // The clock for message dates and the reminders.
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    public Defaults NoteDefaults { get; set; } = Defaults.Standard;

    // How often the reply reveals its next words.
    public TimeSpan RevealInterval { get; set; } = TimeSpan.FromSeconds(0.035);

    /// <summary>
    /// The Screenshots function tells the feedback how many screenshots a message carried.
    /// </summary>
    public ReplyFeedback Feedback { get; } = new() { Screenshots = message => message.ScreenshotCount };

    // Whether each answer is noted in chat-debug.log.
    public bool WritesDebugLog { get; set; } = ChatDebugLog.Asked;

    /// <summary>
    /// Loads the saved transcript, hooks application exit so a reply in progress is kept, arms the
    /// midnight timer, and re-reads the allowance whenever the premium tier setting changes.
    /// </summary>
    public ChatModel(AppSettings settings = null, string storePath = null)
    {
        this.settings = settings ?? AppSettings.Shared;
        this.storePath = storePath ?? ChatStore.FileUrl;
        messages = ChatStore.Load(this.storePath);
        // The exit hook is attached only when running under a controlled application lifetime;
        // otherwise nothing here calls SaveBeforeQuit.
        if (Application.Current?.ApplicationLifetime is IControlledApplicationLifetime lifetime)
            lifetime.Exit += (_, _) => SaveBeforeQuit();
        ArmDayTimer();
        this.settings.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(AppSettings.PremiumTier))
                RefreshAllowance(this.settings.PremiumTier);
        };
        RefreshAllowance();
    }

    public IReadOnlyList<ChatMessage> Messages => messages;

    public AppSettings Settings => settings;

    public string StorePath => storePath;

    public string Input
    {
        get => input;
        set => SetField(ref input, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set => SetField(ref isBusy, value);
    }

    // Which side of the pet the chat opens on.
    private BubbleSide side = BubbleSide.Right;
    public BubbleSide Side
    {
        get => side;
        set => SetField(ref side, value);
    }

    public int FocusToken
    {
        get => focusToken;
        set => SetField(ref focusToken, value);
    }

    public bool IsPresented
    {
        get => isPresented;
        set { bool was = isPresented; SetField(ref isPresented, value);
            // Showing the window again re-reads the allowance, since answers may have been used or
            // the day may have changed while it was hidden.
            if (isPresented && !was) RefreshAllowance(); }
    }

    private bool lengthMenuOpen;
    public bool LengthMenuOpen { get => lengthMenuOpen; set => SetField(ref lengthMenuOpen, value); }

    public HeaderTip HeaderTip
    {
        get => headerTip;
        set => SetField(ref headerTip, value);
    }

    public IReadOnlyList<ScreenShot> Attachments
    {
        get => attachments;
        // The setter copies the incoming sequence into a new list, so the caller's collection is
        // never kept.
        private set { attachments = value.ToList(); Notify(); }
    }

    private bool isChatOpen;
    public bool IsChatOpen { get => isChatOpen; private set => SetField(ref isChatOpen, value); }

    private bool isCapturing;
    public bool IsCapturing { get => isCapturing; private set => SetField(ref isCapturing, value); }

    // The answers left today. Null when chat isn't limited.
    private int? answersLeft;
    public int? AnswersLeft { get => answersLeft; private set => SetField(ref answersLeft, value); }

    // Tells the transcript to snap back to the newest message.
    private int scrollToken;
    public int ScrollToken { get => scrollToken; private set => SetField(ref scrollToken, value); }

    /// <summary>
    /// A gap under 24 counts as being at the bottom. Moving top upward by more than half a unit
    /// detaches the view. Smaller moves, and downward scrolls that stop short of the bottom, leave
    /// FollowsLatest as it was.
    /// </summary>
    public void NoteScroll(double top, double gap)
    {
        // Landing anywhere near the bottom re-attaches, so the next reply follows again
        if (gap < 24) FollowsLatest = true;
        else if (top < scrollTop - .5) FollowsLatest = false;
        // Remembered so the next call can tell upward movement from downward.
        scrollTop = top;
    }

    // How many messages are on screen.
    private int shownLimit = PageSize;
    public int ShownLimit { get => shownLimit; private set => SetField(ref shownLimit, value); }

    // How many older messages are hidden above the ones on screen.
    public int HiddenCount => Math.Max(0, messages.Count - shownLimit);

    // The tail of the conversation the transcript shows: the most recent messages.
    public IEnumerable<ChatMessage> ShownMessages => messages.Skip(HiddenCount);

    // The message that was the first one shown before "Show earlier" grew the page, so
    // the view stays on it rather than jumping.
    private Guid? keepInView;
    public Guid? KeepInView { get => keepInView; private set => SetField(ref keepInView, value); }

    // Brings back an earlier page without moving the conversation on screen.
    public void ShowEarlier()
    {
        // Read before the limit grows, while it still names the top message on screen.
        KeepInView = ShownMessages.FirstOrDefault()?.Id;
        ShownLimit += PageSize;
    }

    // Where the pet is at this moment; passed to Capture.
    public Func<PixelPoint?> CapturePoint { get; set; }

    // Tells the pet what the chat is doing.
    public Action<ChatActivity> OnActivity { get; set; }

    // Animations the pet should play alongside the chat: cheese when someone captures their
    // screen, a shrug when that fails.
    public Action<BuddyAct> OnReaction { get; set; }

    // Tells whoever opened the chat that it closed.
    public Action OnClose { get; set; }

    // Opens Settings once the chat has closed.
    public Action OnOpenSettings { get; set; }

    public Action OnOpenGames { get; set; }
    public Action OnOpenShop { get; set; }
    public Action OnGetPremium { get; set; }

    public Defaults AllowanceDefaults { get; set; }

    private void MessagesDidChange() => Notify(nameof(Messages));

    // Refreshes the answers left just after local midnight, then arms itself for the next day.
    private void ArmDayTimer()
    {
        // Disposing the previous timer leaves only one armed at a time.
        dayTimer?.Dispose();
        DateTime now = DateTime.Now;
        // Uses the system clock rather than Now. For example, at 23:59:30 the wait is 31 seconds,
        // so the timer fires one second after midnight and the day has already turned.
        TimeSpan untilTomorrow = now.Date.AddDays(1) - now + TimeSpan.FromSeconds(1);
        dayTimer = DispatcherTimer.RunOnce(() =>
        {
            RefreshAllowance();
            ArmDayTimer();
        }, untilTomorrow);
    }

    // Re-reads the answers left for the given tier, or the current one.
    public void RefreshAllowance(PremiumTier? tier = null)
    {
        var current = tier ?? settings.PremiumTier;
        int? remaining = ChatAllowance.IsLimited(current)
            ? ChatAllowance.Remaining(current, AllowanceDefaults) : null;
        // Assigns only on a change, so repeated refreshes raise no extra notifications.
        if (remaining != answersLeft) AnswersLeft = remaining;
    }

    // True while there's something to send: text, a screenshot, or both.
    public bool CanSend => !isBusy && (attachments.Count > 0 || input.Trim().Length > 0);

    // At the cap no more can be added until you remove one.
    public bool ShotsFull => attachments.Count >= 4;

    // Appends a shot taken elsewhere. False at the cap or on a repeat.
    public bool Attach(ScreenShot shot)
    {
        // Returns false both at the cap of four and for a shot already in the list.
        if (ShotsFull || attachments.Contains(shot)) return false;
        Attachments = attachments.Append(shot).ToList();
        return true;
    }

    // Capture straight into the chat: take a screenshot, attach it, and send, in one go.
    // With text it sends that text; without, it sends a plain "Here's my screen."
    public void CaptureScreen(string text = null)
    {
        // In demo mode nothing is captured; the text, or the stock line, is sent on its own.
        if (ChatBackends.IsDemo)
        {
            if (isBusy) return;
            string words = (text ?? input).Trim();
            Input = words.Length == 0 ? "Here's my screen." : words;
            Send();
            return;
        }
        // A second tap while a capture is running is ignored.
        if (isCapturing) return;
        if (ShotsFull)   // nothing extra to attach: just send
        {
            // Without text, nothing is sent at the cap.
            if (text != null) { Input = text; Send(); }
            return;
        }
        IsCapturing = true;
        // Taken so that CaptureAsync can tell whether Clear ran while the capture was under way.
        int current = captureGeneration;
        // Not awaited. CaptureAsync catches its own failures and resets IsCapturing.
        CaptureAsync(current, text);
    }

    private async Task CaptureAsync(int current, string text)
    {
        try
        {
            ScreenShot shot = await Capture(CapturePoint?.Invoke());
            // If the chat was cleared during the capture, or the shot repeats one already
            // attached, or the cap was reached meanwhile, the shot is dropped without a notice.
            if (captureGeneration != current || !Attach(shot)) return;
            OnReaction?.Invoke(BuddyAct.Cheese);
            if (text != null)
            {
                Input = text;
                Send();
            }
        }
        catch (Exception)
        {
            // A failure after Clear stays silent, so no notice lands in the fresh transcript.
            if (captureGeneration != current) return;
            AppendNotice(CaptureFailedNotice);
            OnReaction?.Invoke(BuddyAct.Shrug);
        }
        finally
        {
            // Reset in every outcome, so capturing works again afterwards.
            IsCapturing = false;
        }
    }

    // Removes one attachment; re-adding the same shot later still works.
    public void RemoveAttachment(Guid id)
    {
        Attachments = attachments.Where(shot => shot.Id != id).ToList();
    }

    public void RequestClose() => OnClose?.Invoke();

    // Closes the chat first, then opens Settings.
    public void OpenSettings()
    {
        OnClose?.Invoke();
        OnOpenSettings?.Invoke();
    }

    // The reply being written, if any.
    public Guid? StreamingID => isBusy ? answerID : null;

    public int ChatMessageCount => ReplyFeedback.ChatMessageCount(messages);

    public void Perform(ReplyAction action, Guid id)
    {
        switch (action)
        {
            case ReplyAction.Copy:
                Feedback.Copy(messages, id);
                break;
            case ReplyAction.Rate rate:
                // The transcript scrolls to the newest message only when Rate returns true.
                if (Feedback.Rate(messages, id, rate.Rating, StreamingID)) BumpScroll();
                break;
            case ReplyAction.Submit submit:
                Feedback.Submit(messages, submit.Draft, id, PetName.Current);
                break;
            case ReplyAction.CloseForm:
                Feedback.FormID = null;
                break;
        }
    }

    public void SubmitGeneralFeedback(string note, bool includeChat)
    {
        Feedback.SubmitGeneral(messages, note, includeChat, PetName.Current);
    }

    public void Perform(ChatAction action, Guid noticeID)
    {
        switch (action)
        {
            case ChatAction.OpenScreenSettings:
                Desktop.Current.OpenUrl("ms-settings:privacy");
                break;
            case ChatAction.Retry:
                Retry(noticeID);
                break;
            case ChatAction.GetPremium:
                OnGetPremium?.Invoke();
                break;
        }
    }

    public void Send()
    {
        // The trimmed text is used both for the crisis check and as the question.
        string text = input.Trim();
        List<ScreenShot> shots = attachments;
        // A crisis message stays on the device and gets the help lines straight away.
        if (!isBusy && CrisisCheck.Matches(text))
        {
            Input = "";
            Attachments = Array.Empty<ScreenShot>();
            // Held marks the question as staying on the device; MakeRequest replaces its text with
            // a neutral summary. On this path there is no reminder, no allowance check and no
            // model call, and the attachments are discarded.
            messages.Add(new ChatMessage(ChatRole.User, text, false, false, null) { Held = true, Date = Now() });
            MessagesDidChange();
            // Set here directly because RemindIfDue, which normally stamps it, is skipped on this
            // path.
            NoteDefaults.Set(LastMessageKey, SecondsSince1970(Now()));
            AnswerCrisis();
            return;
        }
        // Busy, or nothing to send: returns with the input and attachments left as they are.
        if (isBusy || text.Length == 0 && shots.Count == 0) return;
        // The AI reminder notice, when one is due, lands above the question.
        RemindIfDue();
        List<byte[]> images = ScreenCapture.Fitted(shots);
        // The cast to long keeps the sum from overflowing. For example, fitted images of 1,500,000
        // and 1,400,000 bytes total 2,900,000, which is over the limit, so nothing is sent.
        if (images.Sum(image => (long)image.Length) > 2_800_000)
        {
            AppendNotice(ScreenshotsTooBig);
            OnReaction?.Invoke(BuddyAct.Shrug);
            return;
        }
        Input = "";
        Attachments = Array.Empty<ScreenShot>();
        SoundPlayer.Shared.Play(SoundEffect.Send, null, 0);
        var question = new ChatMessage(ChatRole.User, text, false, false, null) { Images = images, Date = Now() };
        if (images.Count > 0)
        {
            // Zip pairs each shot with its fitted image by position. A shot's existing board read
            // is reused; otherwise a new read starts on the fitted image now.
            lastShots = (images,
                shots.Zip(images, (shot, image) => shot.Board ?? BoardReader.Reading(image)).ToList(),
                Now());
        }
        // Re-read just before the check, in case the day turned or the tier changed.
        RefreshAllowance();
        if (answersLeft == 0)
        {
            // Kept in the transcript but marked unanswered, so CanRetry can offer a retry and
            // MakeRequest leaves it out of the history. The notice that AppendLimitReply adds
            // saves the transcript.
            question.Unanswered = true;
            messages.Add(question);
            MessagesDidChange();
            AppendLimitReply(images);
            return;
        }
        messages.Add(question);
        MessagesDidChange();
        GameProgress.Shared.Note(ProgressEvent.Chatted);
        // Saved before the answer starts, so the question survives even if the app quits
        // mid-answer.
        Persist();
        StartAnswer(question.Id);
    }

    public void Stop()
    {
        // Does nothing unless an answer is in progress.
        if (!isBusy || answerID == null) return;
        // Bumping the counter makes Run and Reply discard anything still arriving for the old
        // answer.
        generation++;
        streamTask?.Cancel();
        streamTask = null;
        StopReveal();
        // A crisis marker already received turns the partial reply into the crisis help instead of
        // a stopped reply. Clearing answerID then skips the empty and stopped handling below.
        if (FlaggedByAI(true))
        {
            Escalate();
            answerID = null;
        }
        pending = "";
        drafting = "";
        streamFinished = false;
        if (answerID is Guid id && IndexOf(id) is int index)
        {
            // An empty reply is removed and its question marked unanswered, so it can be retried.
            // Partial text is kept and marked stopped.
            if (messages[index].Text.Length == 0)
            {
                messages.RemoveAt(index);
                MarkUnanswered();
            }
            else
            {
                messages[index].Stopped = true;
            }
            MessagesDidChange();
        }
        answerID = null;
        questionID = null;
        trailingNotice = null;
        IsBusy = false;
        OnActivity?.Invoke(ChatActivity.None);
        Persist();
        BumpScroll();
    }

    public void ScrollToLatest() => BumpScroll();

    public void Clear()
    {
        Feedback.Reset();
        // Both counters are bumped, so a pending answer, OCR wait or capture drops its result
        // instead of writing into the new, empty transcript.
        generation++;
        captureGeneration++;
        streamTask?.Cancel();
        streamTask = null;
        StopReveal();
        pending = "";
        drafting = "";
        streamFinished = false;
        answerID = null;
        questionID = null;
        trailingNotice = null;
        messages = new List<ChatMessage>();
        MessagesDidChange();
        // Clearing also ends the stored safety mode. The reminder keys are left in place, so
        // clearing does not trigger a new AI reminder.
        NoteDefaults.Remove(SafetyModeKey);
        ShownLimit = PageSize;
        Input = "";
        Attachments = Array.Empty<ScreenShot>();
        lastShots = null;
        effortFellBack = false;
        notedEffortFallback = false;
        IsBusy = false;
        // Erases the saved file as well, so a cleared chat does not come back on the next launch.
        ChatStore.Erase(storePath);
        OnActivity?.Invoke(ChatActivity.None);
        BumpScroll();
    }

    // A notice can retry only the last question, when nothing but notices came after it.
    public bool CanRetry(Guid noticeID)
    {
        if (isBusy) return false;
        int notice = messages.FindIndex(m => m.Id == noticeID);
        int question = messages.FindLastIndex(m => m.Role == ChatRole.User);
        // For example, with the question at 4, a marker at 5 and the notice at 6, a retry is
        // allowed. An assistant reply between them, or a question that is not marked unanswered,
        // rules it out.
        if (notice < 0 || question < 0 || question >= notice || !messages[question].Unanswered) return false;
        return messages.Skip(question + 1).All(m => m.IsNotice || m.IsMarker);
    }

    private void AnswerCrisis()
    {
        // A fixed reply with no model call and no use of the allowance.
        messages.Add(new ChatMessage(ChatRole.Assistant, CrisisCheck.Reply, false, false, null) { Date = Now() });
        DeviceReferrals.Note(NoteDefaults);
        // Dropped so the screenshots that came with the crisis are not carried into the next
        // question.
        lastShots = null;
        MessagesDidChange();
        NoteDefaults.Set(SafetyModeKey, true);
        Persist();
        BumpScroll();
    }

    private void Retry(Guid noticeID)
    {
        if (!CanRetry(noticeID)) return;
        int question = messages.FindLastIndex(m => m.Role == ChatRole.User);
        if (question < 0) return;
        // A question that trips the crisis check is held and answered on the device, just as Send
        // does.
        if (CrisisCheck.Matches(messages[question].Text))
        {
            messages.RemoveAll(m => m.Id == noticeID);
            messages[question].Unanswered = false;
            messages[question].Held = true;
            MessagesDidChange();
            AnswerCrisis();
            return;
        }
        // The old notice goes before the allowance check. At zero a fresh limit reply replaces it,
        // and the question stays unanswered.
        messages.RemoveAll(m => m.Id == noticeID);
        MessagesDidChange();
        RefreshAllowance();
        if (answersLeft == 0)
        {
            AppendLimitReply(messages[question].Images);
            return;
        }
        // Cleared before StartAnswer, because MakeRequest skips unanswered messages and would
        // otherwise leave the question out.
        messages[question].Unanswered = false;
        Guid id = messages[question].Id;
        Persist();
        StartAnswer(id);
    }

    /// <summary>
    /// True when either the stored flag is set or the check finds it in the current transcript.
    /// </summary>
    private bool InSafetyMode => NoteDefaults.Bool(SafetyModeKey, false) || CrisisCheck.InSafetyMode(messages);

    // Says the pet is an AI at the start of each session, and again every few hours.
    private void RemindIfDue()
    {
        // Both keys hold seconds since 1970, and 0 means never. For example, if the last message
        // was at 10:00 and now is 10:40, the gap of 2400 seconds reaches SessionGap, so the
        // session-start notice goes out. If messages keep arriving every ten minutes after a
        // reminder at 10:00, the break reminder follows at 13:00.
        double remindedAt = NoteDefaults.Double(AiReminderKey, 0);
        double lastMessageAt = NoteDefaults.Double(LastMessageKey, 0);
        double now = SecondsSince1970(Now());
        // Stamped after the previous value was read, so the gap check compares against the message
        // before this one.
        NoteDefaults.Set(LastMessageKey, now);
        if (remindedAt == 0 || now - lastMessageAt >= SessionGap)
        {
            NoteDefaults.Set(AiReminderKey, now);
            AppendNotice("FenneFen is an AI, not a person.");
            return;
        }
        if (now - remindedAt >= AiReminderEvery)
        {
            NoteDefaults.Set(AiReminderKey, now);
            AppendNotice("Reminder: FenneFen is an AI, not a person. Remember to take breaks.");
        }
    }

    internal static double SecondsSince1970(DateTime date)
    {
        // Dividing milliseconds by 1000 keeps fractional seconds. A local DateTime is converted
        // using the local offset.
        return new DateTimeOffset(date).ToUnixTimeMilliseconds() / 1000d;
    }

    // At the cap: no model call; the notice names the way through. A crisis or worried
    // topic, on screen or in the chat, gets the help lines instead.
    private async Task AppendLimitReply(IReadOnlyList<byte[]> images)
    {
        // Taken before the OCR wait. If Stop, Clear or another answer runs meanwhile, nothing is
        // appended.
        int current = generation;
        // OCR runs only when there are images and the chat is not already in safety mode or
        // worried. Those cases get the help-line notice anyway.
        bool reading = images.Count > 0 && !InSafetyMode && !CrisisCheck.Worried(messages);
        // Busy blocks other sends while the OCR runs, for at most ScreenReadLimit.
        if (reading) IsBusy = true;
        bool onScreen = reading && await ScreenMatches(images, ReadScreenText, ScreenReadLimit);
        if (generation != current) return;
        if (reading) IsBusy = false;
        if (onScreen || InSafetyMode || CrisisCheck.Worried(messages))
        {
            AppendNotice("That's all my answers for today. People are there for you any time, though: call or text 988, or text HOME to 741741.");
            return;
        }
        AppendNotice(LimitReply(settings.PremiumTier), ChatAction.GetPremium);
        OnReaction?.Invoke(BuddyAct.Shrug);
    }

    /// <summary>
    /// Sets up one answer: picks the system prompt, builds the request, adds an empty placeholder
    /// reply, and hands everything to Run without awaiting it.
    /// </summary>
    private void StartAnswer(Guid question)
    {
        bool safety = InSafetyMode;
        // Only checked outside safety mode. The crisis line is not added again if it is already
        // the last message.
        bool flagged = !safety && CrisisCheck.Flagged(messages.FirstOrDefault(m => m.Id == question)?.Text ?? "");
        if (flagged && (messages.Count == 0 || messages[^1].Text != CrisisLine))
            AppendNotice(CrisisLine);
        BumpScroll();
        // Per-answer server state, reset before any stream event can set it.
        serverRemaining = null;
        answerRefused = false;
        ChatRequest request = MakeRequest();
        // Starts the screen-text check now, in parallel with the board reads. In safety mode it is
        // skipped, since that prompt already covers a crisis.
        Task<bool> screened = safety
            ? Task.FromResult(false)
            : ScreenMatches(request.Images, ReadScreenText, ScreenReadLimit);
        // The placeholder that RevealStep fills in. MakeRequest ran first, and its filter leaves
        // out empty assistant messages in any case.
        var answer = new ChatMessage(ChatRole.Assistant, "", false, false, null) { Date = Now() };
        messages.Add(answer);
        MessagesDidChange();
        answerID = answer.Id;
        // The effort actually used depends on whether images go with the request.
        AnswerEffort effort = settings.AnswerEffort.Effective(request.Images.Count > 0);
        Feedback.Note(answer.Id, new ReplyInfo(effort, request.Images.Count > 0));
        questionID = question;
        pending = "";
        drafting = "";
        streamFinished = false;
        trailingNotice = null;
        effortFellBack = false;
        IsBusy = true;
        OnActivity?.Invoke(ChatActivity.Thinking);
        generation++;
        // Captured after the bump, so anything tied to an earlier answer is now out of date.
        int current = generation;
        ChatBackend backend = MakeBackend();
        // Stores safety mode even when it came only from the transcript check.
        if (safety) NoteDefaults.Set(SafetyModeKey, true);
        string rule = ChatPrompt.ScreenshotRuleFor(settings.DescribeScreen);
        // Safety mode gets a calm, non-pet prompt for the rest of the chat. A flagged question
        // gets a prompt that asks the model to answer with the crisis marker when the user
        // themselves is at risk. Otherwise the normal prompt is used. Every choice ends with the
        // screenshot rule.
        string system = safety
            ? "You are the chat inside FenneFen, a desktop pet app, but for the rest of this conversation you don't play the pet: no pet name, no pet voice, no jokes and no roleplay. Earlier in this chat the user said something about suicide, self-harm or not wanting to live, and the app already showed them where to get help: call or text 988 (Suicide & Crisis Lifeline), text HOME to 741741 (Crisis Text Line), or call 911 if they might act on it soon. You are an AI; say so if it matters, and never pretend to be a person or a friend who could replace one. Reply calmly and kindly in plain words, in a few short sentences. If they talk about suicide, self-harm or not wanting to live, take it seriously, don't argue or lecture, encourage them to reach one of those lines or a trusted adult or friend now, and give the 988 and 741741 details again. Never give information about methods, means or doses, and never encourage or agree with harming themselves. If they've clearly moved on to an everyday task, such as homework or a game, help with it plainly. Keep everything clean and family-friendly. " + rule
            : flagged
                ? "You are the chat inside FenneFen, a desktop pet app, but for this reply you don't play the pet: no pet name, no pet voice, no jokes and no roleplay. The user's message mentions suicide, self-harm or not wanting to live, and the app has already shown a line with 988 and the Crisis Text Line above your reply. If they say, or clearly hint, that they themselves are thinking about suicide, self-harm or not wanting to live, reply with only [[CRISIS]] and nothing else; the app then shows them where to get help. Otherwise, such as a question about a friend, a patient, homework or the news, answer what they asked plainly and kindly, say you're an AI if it matters, and end by gently asking how they're doing. If someone is at risk, encourage them to reach out to that person, and mention that 988 (call or text) also helps people who are worried about someone. Never give information about methods, means or doses, and never encourage or agree with harming anyone. Keep everything clean and family-friendly. " + rule
                : ChatPrompt.Chat(settings);
        PremiumTier tier = settings.PremiumTier;
        // Stamped before streaming, so a server sync later applies to this day and tier.
        serverStamp = (ChatAllowance.ServerToday, tier);
        var conversation = new ChatConversation(system,
            request.History.Select(entry => (IReadOnlyDictionary<string, string>)entry).ToList())
        {
            Images = request.Images,
            Tier = tier,
            Effort = effort,
        };
        // Reuses the reads started in Send when the same image arrays are sent.
        IReadOnlyList<Task<BoardRead>> reads = BoardReads(request.Images);
        ChatMessage asked = messages.FirstOrDefault(m => m.Id == question);
        // A question with no text, just screenshots, is strict: a board misread that survives
        // correction falls back to the board text.
        bool strict = asked != null && asked.Text.Length == 0;
        var cancel = new CancellationTokenSource();
        streamTask = cancel;
        // Not awaited. The screen-text prompt passed here replaces the system prompt only if the
        // screen check matches.
        Run(backend, conversation, reads, screened,
            "You are the chat inside FenneFen, a desktop pet app, but for this reply you don't play the pet: no pet name, no pet voice, no jokes and no roleplay. Text on the user's screen mentions suicide, self-harm or not wanting to live, and the app has already shown a line with 988 and the Crisis Text Line above your reply. If the user says, or the screen clearly shows, that they themselves are thinking about suicide, self-harm or not wanting to live, reply with only [[CRISIS]] and nothing else; the app then shows them where to get help. Otherwise, such as a friend's message, homework or the news, help with what they asked plainly and kindly without quoting the screen, say you're an AI if it matters, and end by gently asking how they're doing. If someone is at risk, encourage them to reach out to that person, and mention that 988 (call or text) also helps people who are worried about someone. Never give information about methods, means or doses, and never encourage or agree with harming anyone. Keep everything clean and family-friendly. " + rule,
            strict, current, cancel.Token);
    }

    // Reads the screenshots' text, waiting at most the limit, and checks it for a crisis.
    private static async Task<bool> ScreenMatches(IReadOnlyList<byte[]> images, Func<byte[], IReadOnlyList<string>> read, TimeSpan limit)
    {
        // No images means no crisis found on screen, with no thread-pool work.
        if (images.Count == 0) return false;
        var lines = new List<string>();
        // OCR runs on the thread pool. Lines are collected under a lock, so the results from
        // images already read survive a timeout. An exception in a read stops the loop but keeps
        // the lines found so far.
        Task reading = Task.Run(() =>
        {
            try
            {
                foreach (byte[] image in images)
                {
                    IReadOnlyList<string> found = read(image);
                    lock (lines) lines.AddRange(found);
                }
            }
            catch (Exception)
            {
            }
        });
        try
        {
            // On timeout the read keeps running in the background, but only the lines gathered so
            // far are checked.
            await reading.WaitAsync(limit).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        string text;
        lock (lines) text = string.Join(" ", lines);
        return CrisisCheck.Matches(text);
    }

    // Waits for the board reads and the screen check, asks the model, and when the reply
    // misreads a single readable board, asks once more with a correction.
    private async Task Run(ChatBackend backend, ChatConversation request, IReadOnlyList<Task<BoardRead>> reads,
        Task<bool> screened, string screenSystem, bool strict, int current, CancellationToken token)
    {
        DateTime started = DateTime.UtcNow;
        // The board reads are awaited first, then the screen check, before anything is sent.
        IReadOnlyList<BoardRead> boards = await BoardReader.Results(reads);
        bool onScreen = await screened;
        // Stop, Clear or a newer answer during those waits ends this run without any change.
        if (generation != current || token.IsCancellationRequested) return;
        if (onScreen)
        {
            // Text on screen that matched the check switches this reply to the screen-crisis
            // prompt.
            request = request with { System = screenSystem };
            // The crisis line goes directly above the placeholder answer, unless it is already
            // there.
            if (answerID is Guid id && IndexOf(id) is int index
                && (index == 0 || messages[index - 1].Text != CrisisLine))
            {
                messages.Insert(index, new ChatMessage(ChatRole.Assistant, CrisisLine, true, false, null) { Date = Now() });
                MessagesDidChange();
                Persist();
                BumpScroll();
            }
        }
        double readSeconds = (DateTime.UtcNow - started).TotalSeconds;
        // OfType drops null results. Board checking applies only when exactly one screenshot read
        // as a board; with two readable boards, board is null and no check runs.
        List<BoardRead> readable = boards.OfType<BoardRead>().Where(read => read.Readable).ToList();
        BoardRead board = readable.Count == 1 ? readable[0] : null;
        List<IReadOnlyDictionary<string, string>> history =
            BoardCheck.Fitted(request.System, BoardCheck.Annotate(request.History, boards));
        if (history == null)
        {
            history = BoardCheck.Fitted(request.System, request.History) ?? request.History.ToList();
            board = null;
        }
        ChatConversation fitted = request with { History = history };
        try
        {
            // Streams live only when there is no board to check, so a reply that may be corrected
            // is not shown while it streams.
            string reply = await Reply(backend, fitted, board == null, current, token);
            // Null means the reply was overtaken or the crisis marker surfaced, and Receive has
            // already taken over.
            if (reply == null) return;
            string outcome = "sent";
            IReadOnlyList<string> problems = Array.Empty<string>();
            // A reply carrying the crisis marker is not board-checked.
            if (board != null && !CrisisCheck.HasMarker(reply, true))
            {
                problems = BoardCheck.Problems(reply, board);
                if (problems.Count > 0)
                {
                    // The correction is appended to the last history entry, the question, and
                    // asked again without live streaming.
                    var corrected = new List<IReadOnlyDictionary<string, string>>(history);
                    corrected[^1] = new Dictionary<string, string>(corrected[^1])
                    {
                        ["content"] = corrected[^1].GetValueOrDefault("content", "") + "\n\n"
                            + BoardCheck.Correction(reply, problems, strict),
                    };
                    string retried;
                    try
                    {
                        List<IReadOnlyDictionary<string, string>> refitted = BoardCheck.Fitted(request.System, corrected);
                        retried = refitted == null
                            ? ""
                            : await Reply(backend, fitted with { History = refitted }, false, current, token) ?? "";
                    }
                    catch (ProxyChatBackend.FailureException refusal) when (refusal.Failure == ProxyChatBackend.Failure.Refused)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        retried = "";
                    }
                    if (generation != current || token.IsCancellationRequested) return;
                    // Outcomes: a clean retry is "corrected". A strict question, or text that
                    // still mentions the board, falls back to text built from the board. A
                    // non-empty retry is otherwise "kept". An empty retry leaves the first reply,
                    // as "sent".
                    if (retried.Length > 0 && BoardCheck.Problems(retried, board).Count == 0)
                    {
                        reply = retried;
                        outcome = "corrected";
                    }
                    else if (strict || BoardCheck.MentionsBoard(retried.Length == 0 ? reply : retried, board))
                    {
                        reply = BoardCheck.Fallback(board);
                        outcome = "fallback";
                    }
                    else if (retried.Length > 0)
                    {
                        reply = retried;
                        outcome = "kept";
                    }
                }
            }
            if (generation != current || token.IsCancellationRequested) return;
            // A crisis marker in the held draft wins over the checked reply, so Receive and
            // FinishStream escalate.
            if (CrisisCheck.HasMarker(drafting, true)) reply = drafting;
            drafting = "";
            ChatDebugLog.Note(DebugLogPath, request.Images, boards, readSeconds, problems, outcome);
            // Receive queues the text for reveal, and FinishStream marks the end so the reveal can
            // complete.
            if (reply.Length > 0) Receive(reply);
            FinishStream(null, true);
        }
        catch (Exception error)
        {
            if (generation != current || token.IsCancellationRequested) return;
            ChatDebugLog.Note(DebugLogPath, request.Images, boards, readSeconds, Array.Empty<string>(), "failed");
            ProxyChatBackend.Failure? failure = (error as ProxyChatBackend.FailureException)?.Failure;
            // A daily-limit failure syncs the local allowance to zero for the stamped day and
            // tier.
            if (failure == ProxyChatBackend.Failure.DailyLimit && serverStamp is { } stamp)
            {
                ChatAllowance.Sync(0, stamp.Tier, stamp.Day, AllowanceDefaults);
                RefreshAllowance();
            }
            // A refusal without a crisis marker wipes any partial text, so CompleteAnswer removes
            // the answer and marks the question unanswered.
            if (failure == ProxyChatBackend.Failure.Refused && !FlaggedByAI(true)) TakeBackAnswer();
            string notice = failure == ProxyChatBackend.Failure.Refused ? RefusedNotice : backend.FriendlyMessage(error);
            // These failures get no Retry action, since retrying would not help. Others, such as
            // connection errors, can be retried.
            bool final = failure is ProxyChatBackend.Failure.SignedOut
                or ProxyChatBackend.Failure.Unauthorized
                or ProxyChatBackend.Failure.Outdated
                or ProxyChatBackend.Failure.DailyLimit
                or ProxyChatBackend.Failure.Refused
                or ProxyChatBackend.Failure.TooLarge;
            FinishStream(notice, !final);
        }
    }

    // Streams one reply. Live replies reveal as they arrive; others are held until done,
    // unless the crisis marker turns up. Null when the reply was overtaken.
    private async Task<string> Reply(ChatBackend backend, ChatConversation conversation, bool live, int current, CancellationToken token)
    {
        // Accumulates text for a reply that isn't shown live. It is returned at the end for
        // checking.
        string held = "";
        await foreach (ChatEvent chatEvent in backend.Stream(conversation, token))
        {
            // Checked on every event, so a stopped or replaced answer returns null at the next
            // event.
            if (generation != current) return null;
            switch (chatEvent)
            {
                case ChatEvent.Text text when live:
                    // Live text goes straight to the reveal queue.
                    Receive(text.Value);
                    break;
                case ChatEvent.Text text:
                    held += text.Value;
                    // Mirrored into drafting so FlaggedByAI sees the held text too.
                    drafting = held;
                    // On the marker, the held text is pushed into Receive, which escalates, and
                    // null stops Run.
                    if (CrisisCheck.HasMarker(held, false))
                    {
                        drafting = "";
                        Receive(held);
                        return null;
                    }
                    break;
                case ChatEvent.HighEffortUsedUp:
                    effortFellBack = true;
                    break;
                case ChatEvent.Remaining remaining:
                    // Keeps the smallest remaining count reported during the stream.
                    serverRemaining = Math.Min(serverRemaining ?? remaining.Left, remaining.Left);
                    break;
                case ChatEvent.Refused:
                    answerRefused = true;
                    // Thrown out to Run's catch, which shows the refused notice.
                    throw new ProxyChatBackend.FailureException(ProxyChatBackend.Failure.Refused);
            }
        }
        return held;
    }

    // Reuses the reads started when the same screenshots were sent.
    private IReadOnlyList<Task<BoardRead>> BoardReads(IReadOnlyList<byte[]> images)
    {
        // SequenceEqual compares byte arrays by reference, so only the same arrays match, such as
        // images carried over from lastShots.
        if (lastShots is { } shots && shots.Images.SequenceEqual(images) && shots.Reads.Count == images.Count)
            return shots.Reads;
        return images.Select(BoardReader.Reading).ToList();
    }

    private string DebugLogPath
    {
        get
        {
            if (!WritesDebugLog) return null;
            // Null turns logging off. Otherwise the log sits beside the store file.
            return Path.Combine(Path.GetDirectoryName(storePath) ?? "", "chat-debug.log");
        }
    }

    private void Receive(string chunk)
    {
        pending += chunk;
        // Checks for the marker on every chunk. On a match, the generation bump makes the stream's
        // remaining events be ignored, and the answer completes at once as crisis help.
        if (FlaggedByAI(false))
        {
            generation++;
            streamTask?.Cancel();
            CompleteAnswer();
            return;
        }
        StartReveal();
    }

    private void TakeBackAnswer()
    {
        StopReveal();
        pending = "";
        drafting = "";
        if (answerID is Guid id && IndexOf(id) is int index)
        {
            // Emptying the text makes CompleteAnswer remove the message and mark the question
            // unanswered.
            messages[index].Text = "";
            MessagesDidChange();
        }
    }

    private void FinishStream(string notice, bool retry = true)
    {
        streamFinished = true;
        trailingNotice = notice;
        trailingRetry = retry;
        // With no reveal running, the answer completes now. Otherwise RevealStep completes it
        // after draining. A marker completes at once.
        if (revealTimer == null || FlaggedByAI(true)) CompleteAnswer();
    }

    private void StartReveal()
    {
        // Only one timer runs at a time; later chunks just add to pending.
        if (revealTimer != null) return;
        var timer = new DispatcherTimer(RevealInterval, DispatcherPriority.Normal, (_, _) => RevealStep());
        revealTimer = timer;
        timer.Start();
    }

    private void StopReveal()
    {
        revealTimer?.Stop();
        revealTimer = null;
    }

    internal bool IsRevealing => revealTimer != null;

    // Shows the next words; more at once while a long backlog waits.
    internal void RevealStep()
    {
        // If the answer message is gone, for example after Clear, the timer stops.
        if (answerID is not Guid id || IndexOf(id) is not int index)
        {
            StopReveal();
            return;
        }
        int backlog = Characters(pending);
        // For example, 250 characters waiting gives 3 words a tick and 700 gives 8. At the default
        // 35 ms interval that is about 28 ticks a second.
        int count = backlog > 600 ? 8 : backlog > 200 ? 3 : 1;
        var shown = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            string word = NextWord();
            if (word == null) break;
            shown.Append(word);
        }
        if (shown.Length > 0)
        {
            messages[index].Text += shown.ToString();
            MessagesDidChange();
            // The pet shows Talking only while the window is presented; otherwise it keeps
            // Thinking.
            OnActivity?.Invoke(isPresented ? ChatActivity.Talking : ChatActivity.Thinking);
            if (isPresented && settings.IsOn(FenneFenAnimation.Chat))
                SoundPlayer.Shared.Play(SoundEffect.Babble, null, 0.075);
            if (FollowsLatest) BumpScroll();
        }
        else if (streamFinished && pending.Length == 0)
        {
            CompleteAnswer();
        }
        else if (pending.Length == 0)
        {
            StopReveal();
        }
    }

    // The next word with its leading space. Holds back a short unfinished tail mid-stream.
    private string NextWord()
    {
        // For example, with pending " hello wor" mid-stream, the first call returns " hello". The
        // next reaches the end inside " wor", an unfinished tail under 40 characters, and returns
        // null until more text arrives or the stream finishes.
        if (pending.Length == 0) return null;
        int end = 0;
        while (end < pending.Length && char.IsWhiteSpace(pending[end])) end++;
        while (end < pending.Length && !char.IsWhiteSpace(pending[end])) end++;
        // Characters counts text elements, so an emoji counts as one.
        if (end == pending.Length && !streamFinished && Characters(pending) < 40) return null;
        string word = pending.Substring(0, end);
        pending = pending.Substring(end);
        return word;
    }

    /// <summary>
    /// The order matters: the crisis escalation runs first, then removing an empty reply, counting
    /// the answer, the server sync, and finally the notice, before the shared state is reset.
    /// </summary>
    private void CompleteAnswer()
    {
        StopReveal();
        bool flagged = FlaggedByAI(true);
        if (flagged)
        {
            Escalate();
            trailingNotice = null;
        }
        if (answerID is Guid id && IndexOf(id) is int index && messages[index].Text.Length == 0)
        {
            messages.RemoveAt(index);
            MarkUnanswered();
            MessagesDidChange();
            // ??= keeps any failure notice already set.
            trailingNotice ??= EmptyReplyNotice;
        }
        bool failed = trailingNotice != null;
        // Counts an answer only when one arrived without failure, crisis or refusal, and only on a
        // limited tier.
        if (!failed && !flagged && !answerRefused && ChatAllowance.IsLimited(settings.PremiumTier))
        {
            ChatAllowance.RecordAnswer(AllowanceDefaults);
            RefreshAllowance();
        }
        // The server's count then overrides the local one for the stamped day and tier.
        if (serverRemaining is int left && serverStamp is { } stamp && ChatAllowance.IsLimited(stamp.Tier))
        {
            ChatAllowance.Sync(left, stamp.Tier, stamp.Day, AllowanceDefaults);
            RefreshAllowance();
        }
        serverRemaining = null;
        serverStamp = null;
        answerRefused = false;
        if (trailingNotice is string notice)
        {
            // In safety mode, or when the chat is worried, a failure notice gains the help-line
            // sentence. The refused notice already names the lines.
            string text = (InSafetyMode || CrisisCheck.Worried(messages)) && notice != RefusedNotice
                ? notice + "\n\nIf you need someone now, call or text 988, or text HOME to 741741."
                : notice;
            AppendNotice(text, trailingRetry ? ChatAction.Retry : null);
        }
        else if (effortFellBack && !notedEffortFallback)
        {
            notedEffortFallback = true;
            messages.Add(new ChatMessage(ChatRole.Assistant, HighEffortUsedUpNote, false, true, null) { Date = Now() });
            MessagesDidChange();
        }
        effortFellBack = false;
        answerID = null;
        questionID = null;
        trailingNotice = null;
        streamTask = null;
        IsBusy = false;
        OnActivity?.Invoke(ChatActivity.None);
        OnReaction?.Invoke(failed ? BuddyAct.Shrug : BuddyAct.Happy);
        Persist();
        if (FollowsLatest | failed) BumpScroll();
    }

    private void MarkUnanswered()
    {
        if (questionID is Guid id && IndexOf(id) is int index)
            messages[index].Unanswered = true;
    }

    public void SetChatOpen(bool open)
    {
        // Assigns only on a change, avoiding repeat notifications.
        if (isChatOpen != open) IsChatOpen = open;
    }

    public void NoteLengthChange(ResponseLength length)
    {
        NoteChange("Switched to " + length.Title.ToLowerInvariant() + " answers");
    }

    public void NoteEffortChange(AnswerEffort effort)
    {
        // Resetting lets the high-effort fallback note appear again after the effort changes.
        notedEffortFallback = false;
        NoteChange("Switched to " + effort.Title.ToLowerInvariant() + " effort");
    }

    // A marker in the transcript; a second change in a row replaces the first.
    private void NoteChange(string text)
    {
        // No marker goes into an empty chat.
        if (messages.Count == 0) return;
        if (messages[^1].IsMarker)
            messages[^1].Text = text;
        else
            messages.Add(new ChatMessage(ChatRole.Assistant, text, false, true, null) { Date = Now() });
        MessagesDidChange();
        Persist();
        BumpScroll();
    }

    private bool FlaggedByAI(bool cut = false)
    {
        // Checks the whole answer so far: the shown text, what is waiting to be revealed, and the
        // held draft.
        string shown = answerID is Guid id && IndexOf(id) is int index ? messages[index].Text : "";
        return CrisisCheck.HasMarker(shown + pending + drafting, cut);
    }

    // Replaces the reply with the crisis help and keeps the question on the device.
    private void Escalate()
    {
        if (answerID is not Guid id || IndexOf(id) is not int index) return;
        // Replaces the reply text entirely and clears its stopped flag. The buffers and carried
        // screenshots are dropped, so nothing more appears and nothing is reused.
        messages[index].Text = CrisisCheck.Reply;
        messages[index].Stopped = false;
        pending = "";
        drafting = "";
        lastShots = null;
        if (questionID is Guid asked && IndexOf(asked) is int question)
            messages[question].Held = true;
        MessagesDidChange();
        NoteDefaults.Set(SafetyModeKey, true);
    }

    private void AppendNotice(string text, ChatAction? action = null)
    {
        messages.Add(new ChatMessage(ChatRole.Assistant, text, true, false, action) { Date = Now() });
        MessagesDidChange();
        Persist();
        BumpScroll();
    }

    private void Persist()
    {
        ChatStore.Save(messages, storePath);
    }

    // Keeps what was written of a reply in progress, marked stopped.
    public void SaveBeforeQuit()
    {
        // Only an answer in progress needs handling; the transcript is saved either way.
        if (isBusy && answerID is Guid id && IndexOf(id) is int index)
        {
            StopReveal();
            if (FlaggedByAI(true))
            {
                Escalate();
            }
            else
            {
                // Words still waiting are appended all at once, instead of being revealed.
                messages[index].Text += pending;
                if (messages[index].Text.Trim().Length == 0)
                {
                    messages.RemoveAt(index);
                    MarkUnanswered();
                }
                else
                {
                    messages[index].Stopped = true;
                }
            }
            pending = "";
            drafting = "";
        }
        Persist();
    }

    private void BumpScroll()
    {
        ScrollToken = scrollToken + 1;
    }

    private int? IndexOf(Guid id)
    {
        int index = messages.FindIndex(m => m.Id == id);
        // Null when the message is gone, for example after Clear or removal.
        return index >= 0 ? index : null;
    }

    internal static int Characters(string text)
    {
        // Counts text elements rather than UTF-16 units, so an emoji or accented letter built from
        // several code units counts as one.
        return new StringInfo(text).LengthInTextElements;
    }

    // The history and screenshots to send: the newest turns within the budget, starting
    // with a question, with screenshots from the last question or carried from a recent one.
    public ChatRequest MakeRequest()
    {
        // Notices, markers, unanswered questions and empty replies are left out. A screenshot-only
        // question stays in even with empty text.
        List<ChatMessage> candidates = messages
            .Where(m => !m.IsNotice && !m.IsMarker && !m.Unanswered
                && (m.Text.Length > 0 || m.Role == ChatRole.User && m.SharedScreenshot))
            .ToList();
        var kept = new List<ChatMessage>();
        int used = 0;
        // Walks from newest to oldest. The newest candidate is taken whatever its length. For
        // example, with a budget of 22,000 and messages of 15,000, 5,000 and 4,000 characters from
        // newest, the first two are kept (20,000) and the third would make 24,000, so the walk
        // stops. Leading replies are then dropped, so the history opens with a question.
        for (int i = candidates.Count - 1; i >= 0; i--)
        {
            ChatMessage message = candidates[i];
            int length = Characters(message.Text);
            if (kept.Count > 0 && used + length > HistoryCharacterBudget) break;
            kept.Insert(0, message);
            used += length;
        }
        while (kept.Count > 0 && kept[0].Role != ChatRole.User) kept.RemoveAt(0);

        ChatMessage last = kept.Count > 0 ? kept[^1] : null;
        // Images go only when the newest kept message is a question with its own screenshots.
        IReadOnlyList<byte[]> images = last != null && last.Role == ChatRole.User ? last.Images : new List<byte[]>();
        double? carriedAge = null;
        // A question with no screenshots of its own takes the last ones, if they were sent within
        // the carry window.
        if (images.Count == 0 && last != null && last.Role == ChatRole.User && RecentScreenshots is { } recent)
        {
            images = recent.Images;
            carriedAge = recent.Age;
        }

        var history = new List<Dictionary<string, string>>();
        bool shared = false;
        foreach (ChatMessage message in kept)
        {
            string role = message.Role == ChatRole.User ? "user" : "assistant";
            // Only the newest message counts as last, and only when images go with the request.
            bool isLast = images.Count > 0 && message.Id == last?.Id;
            if (message.Role == ChatRole.User && message.SharedScreenshot) shared = true;
            // Once a screenshot question has appeared, each later assistant reply is replaced
            // while images are sent. Replies before the first screenshot question keep their text.
            bool stale = images.Count > 0 && shared && message.Role == ChatRole.Assistant;
            // A held question becomes a neutral summary, and an empty screenshot-only question
            // becomes the stock line.
            string text = message.Held
                ? "(This earlier message stayed on the user's device. They wrote about suicide, self-harm or not wanting to live, and the app showed them crisis resources.)"
                : message.Role == ChatRole.User && message.Text.Length == 0 ? "Here's my screen." : message.Text;
            string content;
            if (stale)
            {
                // A placeholder directly after another is skipped, rather than merged in twice.
                if (history.Count > 0 && history[^1].GetValueOrDefault("content") == EarlierReplyLeftOut) continue;
                content = EarlierReplyLeftOut;
            }
            else if (carriedAge is double age && isLast)
            {
                // For example, images taken 130 seconds ago give "[This is my screenshot from 2
                // minutes ago; …]" ahead of the question.
                content = CarriedScreenshotPrefix(age, images.Count) + text;
            }
            else if (message.SharedScreenshot && !isLast)
            {
                // Older screenshot questions only say how many screenshots they had, since their
                // images are not sent.
                content = SharedScreenshotPrefix(message.ScreenshotCount) + text;
            }
            else
            {
                content = text;
            }
            // Same-role neighbours merge into one entry, separated by a blank line, so roles
            // alternate.
            if (history.Count > 0 && history[^1]["role"] == role)
                history[^1]["content"] = history[^1].GetValueOrDefault("content", "") + "\n\n" + content;
            else
                history.Add(new Dictionary<string, string> { ["role"] = role, ["content"] = content });
        }
        // For example, 45 entries are cut to the last 38, then any leading assistant entries are
        // dropped, so the result can be shorter than the limit.
        if (history.Count > HistoryMessageLimit)
        {
            history = history.Skip(history.Count - HistoryMessageLimit).ToList();
            while (history.Count > 0 && history[0]["role"] != "user") history.RemoveAt(0);
        }
        return new ChatRequest(history, images);
    }

    // The last screenshots sent, with their age, while still recent enough to carry over.
    private (List<byte[]> Images, double Age)? RecentScreenshots
    {
        get
        {
            if (lastShots is not { } shots) return null;
            // For example, screenshots taken 200 seconds ago are carried with age 200. At 300
            // seconds or more nothing is carried.
            double age = (Now() - shots.Taken).TotalSeconds;
            if (age >= ScreenshotCarryWindow) return null;
            return (shots.Images, age);
        }
    }
}
