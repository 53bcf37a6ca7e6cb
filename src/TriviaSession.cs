/*
 * Runs trivia as a state machine over TriviaStage. Picking shows the topic chips and the custom
 * topic box; a pick asks the chat backend for five multiple-choice questions as JSON (Loading),
 * and a reply that can't be read, or an error, lands in Failed with a retry where one can help.
 * Each question is Asking while its clock runs down, then Revealed with the player's choice, or -1
 * when time ran out. One wrong answer a game can be voided as a bad question, which refunds its
 * point. Score is the number right; five of five earns Trivia Ace. A generation counter, bumped on
 * every cancel, drops replies from an abandoned request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace FenneFen;

/// <summary>
/// Every stage change except the two in SetUp goes through Enter, so mark (which Hop measures from)
/// and MarkChanged follow each move; SetUp assigns Stage directly and touches neither.
/// </summary>
public sealed class TriviaSession : GameSession
{
    public abstract record TriviaStage
    {
        /// <summary>
        /// The private constructor leaves the nested records as the only subclasses, so the
        /// switches on Stage below cover a closed set of five stages.
        /// </summary>
        private TriviaStage() { }

        public sealed record Picking : TriviaStage;
        public sealed record Loading : TriviaStage;
        public sealed record Failed(string Message) : TriviaStage;
        public sealed record Asking : TriviaStage;
        /// <summary>The choice made, or -1 when the clock ran out.</summary>
        public sealed record Revealed(int Choice) : TriviaStage;
    }

    public sealed record Question(string Text, string[] Choices, int Answer, string Fact);

    public const int QuestionCount = 5;
    public static readonly string[] Chips = ["Animals", "Space", "History", "Food", "Movies", "Surprise me"];
    static readonly string[] Surprises = ["the ocean", "inventions", "music", "sports", "geography", "dinosaurs", "the human body", "mythology"];

    public TriviaSession(MiniGame game) : base(game) { }

    /// <summary>
    /// Each use calls the factory again, so IsUnavailable and SetUp see the current backend; Run
    /// keeps the one it started with, so the failure message comes from the backend that failed.
    /// </summary>
    public Func<ChatBackend> MakeBackend { get; set; } = () => ChatBackends.Current;
    public TimeSpan LoadLimit { get; set; } = TimeSpan.FromSeconds(45);
    public Random Rng { get; set; } = new();
    /// <summary>
    /// Seconds per question; TimeLeft is reset to this every time a question enters Asking.
    /// </summary>
    public double AnswerTime => 20;

    public TriviaStage Stage { get; private set; } = new TriviaStage.Picking();
    public List<Question> Questions { get; private set; } = new();
    public int Index { get; private set; }
    public int Correct { get; private set; }
    /// <summary>
    /// The index of the voided question; VoidQuestion refuses once this is set, so at most one
    /// refund happens per game.
    /// </summary>
    public int? VoidedIndex { get; private set; }
    public bool Voided => VoidedIndex is not null;
    public bool CanRetry { get; private set; } = true;
    public string Topic { get; private set; } = "";
    public string CustomTopic { get; set; } = "";
    /// <summary>
    /// Bumped when SetUp or BackToTopics opens the picking screen; Pick, Retry and failures leave
    /// it alone.
    /// </summary>
    public int FocusToken { get; private set; }
    public double TimeLeft { get; private set; }
    /// <summary>
    /// The Uptime of the last Enter; Hop counts its bounce from here.
    /// </summary>
    double mark = Uptime;
    /// <summary>
    /// The outcome of the last Judge, read by Pose and Hop; a void refunds the point but leaves
    /// this false.
    /// </summary>
    bool lastRight;
    CancellationTokenSource? task;
    /// <summary>
    /// Run captures this value when it starts and ignores its reply if it has changed since.
    /// </summary>
    int generation;

    public override string[] Modes => ["Easy", "Medium", "Hard"];
    public string Difficulty => Modes[ModeIndex];
    public override bool WantsText => Stage is TriviaStage.Picking;
    public override bool BoardShowsScore => true;
    /// <summary>
    /// Correct never exceeds Questions.Count, because a refund only follows a wrong pick, so a
    /// reply that parsed to fewer than five questions can never show a perfect score.
    /// </summary>
    public override string OverTitle => Correct == QuestionCount ? "Perfect score" : "Quiz over";
    public override string OverDetail => $"{Correct} of {Questions.Count} right about {ShortTopic}";
    public override Control Board() => new TriviaBoard(this);

    public bool IsUnavailable => MakeBackend().GameUnavailableReason != null;
    public Question? Current => Index < Questions.Count ? Questions[Index] : null;
    /// <summary>
    /// A topic longer than 24 becomes 23 leading characters plus an ellipsis, 24 in all; a topic of
    /// exactly 24 is kept whole.
    /// </summary>
    public string ShortTopic => QuizText.Count(Topic) > 24 ? QuizText.Prefix(Topic, 23) + "…" : Topic;

    public override void SetUp()
    {
        CancelTask();
        Questions = new();
        Index = 0;
        Correct = 0;
        VoidedIndex = null;
        Topic = "";
        Stage = new TriviaStage.Picking();
        FocusToken++;
        // With the backend gated, the game opens on Failed with the gate's reason, and both
        // BackToTopics and Retry refuse while it stays unavailable.
        if (MakeBackend().GameUnavailableReason is { } gate) Stage = new TriviaStage.Failed(gate);
    }

    public override void CleanUp() => CancelTask();

    void CancelTask()
    {
        task?.Cancel();
        task = null;
        // The bump happens even when no task exists, so any Run still awaiting a reply will find
        // its generation stale.
        generation++;
    }

    void Enter(TriviaStage next)
    {
        Stage = next;
        mark = Uptime;
        MarkChanged();
    }

    /// <summary>A chip's title; "Surprise me" draws a topic from the hidden list.</summary>
    public void Pick(string title)
    {
        // Picks are taken only on the picking screen, so a second click while Loading starts no
        // second request.
        if (Phase != GamePhase.Playing || Stage is not TriviaStage.Picking) return;
        Topic = title == "Surprise me" ? Surprises[Rng.Next(Surprises.Length)] : title;
        SoundPlayer.Shared.Play(GameSound.Select);
        Request();
    }

    /// <summary>The typed topic; nothing but spaces is refused.</summary>
    public void SubmitCustom()
    {
        // Only spaces are trimmed; tabs or newlines count as content.
        var topic = CustomTopic.Trim(' ');
        if (topic.Length == 0) return;
        Pick(QuizText.Prefix(topic, 60));
    }

    public void BackToTopics()
    {
        if (Phase != GamePhase.Playing || IsUnavailable) return;
        CancelTask();
        Enter(new TriviaStage.Picking());
        FocusToken++;
    }

    public void Retry()
    {
        // A failure marked not retryable, such as one QuizText.IsHopeless flags, leaves only
        // BackToTopics.
        if (Phase != GamePhase.Playing || IsUnavailable || Stage is not TriviaStage.Failed || !CanRetry) return;
        Request();
    }

    public string Prompt =>
        $"Write {QuestionCount} {Difficulty.ToLowerInvariant()} multiple-choice trivia questions about {Topic}. " +
        "Reply with exactly one JSON object and nothing else: {\"questions\":[{\"question\":\"...\"," +
        "\"choices\":[\"...\",\"...\",\"...\",\"...\"],\"answer\":0,\"fact\":\"...\"}]}. " +
        "answer is the index of the right choice. Each fact is one short sentence.";

    public static string SystemPrompt =>
        $"You are {PetName.Current}, a playful pixel pet hosting a trivia game. Questions must be " +
        "accurate and have exactly one right answer.";

    void Request()
    {
        CancelTask();
        CanRetry = true;
        Enter(new TriviaStage.Loading());
        // Captured after CancelTask's bump, so this matches generation until the next cancel.
        int gen = generation;
        var cts = new CancellationTokenSource();
        task = cts;
        // Not awaited; Run catches its own exceptions and reports them through Fail.
        _ = Run(gen, cts.Token);
    }

    async Task Run(int gen, CancellationToken token)
    {
        var backend = MakeBackend();
        try
        {
            var text = await QuizText.AskQuick(backend, Prompt, SystemPrompt, LoadLimit, token);
            // A cancel, a new request or a finished game while waiting makes this reply obsolete,
            // so it is dropped silently.
            if (gen != generation || Phase != GamePhase.Playing) return;
            var questions = Parse(text);
            if (questions.Count == 0)
            {
                // An answer that parsed to nothing can be asked for again.
                Fail(PetName.Current + " mixed up the questions. Try again?", true);
                return;
            }
            Questions = questions;
            Index = 0;
            Correct = 0;
            VoidedIndex = null;
            TimeLeft = AnswerTime;
            SoundPlayer.Shared.Play(GameSound.Go);
            Enter(new TriviaStage.Asking());
        }
        catch (SlowReplyException)
        {
            // Only the generation is checked here; Fail itself drops the message if the game is no
            // longer playing.
            if (gen == generation) Fail(PetName.Current + " is thinking too hard. Try again?", true);
        }
        catch (Exception ex)
        {
            // Cancellation surfaces as an exception here, and a cancelled or superseded request
            // reports nothing.
            if (token.IsCancellationRequested || gen != generation) return;
            Fail(backend.FriendlyMessage(ex), !QuizText.IsHopeless(ex));
        }
    }

    void Fail(string message, bool retryable)
    {
        if (Phase != GamePhase.Playing) return;
        // Set before Enter so the change notification already carries the right retry state.
        CanRetry = retryable;
        SoundPlayer.Shared.Play(GameSound.Wrong);
        Enter(new TriviaStage.Failed(message));
    }

    /// <summary>
    /// The well-formed questions of a reply, at most five: a text, four distinct non-empty choices
    /// and an answer index among them. Anything else is skipped.
    /// </summary>
    public static List<Question> Parse(string? text)
    {
        var found = new List<Question>();
        JsonNode? root;
        // No object in the text gives a null root and an empty list, as malformed JSON does.
        try { root = QuizText.ObjectSlice(text) is { } slice ? JsonNode.Parse(slice) : null; }
        catch (System.Text.Json.JsonException) { return found; }
        if (root?["questions"] is not JsonArray items) return found;
        foreach (var item in items)
        {
            try
            {
                var ask = item?["question"]?.GetValue<string>().Trim() ?? "";
                // A null choice becomes an empty string and fails the check below; a non-string
                // choice throws and is caught, skipping just that item.
                var choices = (item?["choices"] as JsonArray)?.Select(c => c?.GetValue<string>().Trim() ?? "").ToArray() ?? [];
                // A missing answer becomes -1, which the range check rejects.
                var answer = item?["answer"]?.GetValue<int>() ?? -1;
                var fact = item?["fact"]?.GetValue<string>().Trim() ?? "";
                // Choices must be four distinct non-empty strings: ["A","B","A","C"] has three
                // distinct values and is skipped.
                if (ask.Length == 0 || choices.Length != 4 || choices.Any(c => c.Length == 0)
                    || choices.Distinct().Count() != 4 || answer < 0 || answer >= 4) continue;
                found.Add(new Question(ask, choices, answer, fact));
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException) { }
            // Questions past the fifth well-formed one are never read.
            if (found.Count == QuestionCount) break;
        }
        return found;
    }

    public override void Update(double dt)
    {
        if (Stage is not TriviaStage.Asking) return;
        TimeLeft = Math.Max(0, TimeLeft - dt);
        // Judge moves the stage to Revealed, so a timeout is judged only once.
        if (TimeLeft <= 0) Judge(-1);
    }

    public void Answer(int choice)
    {
        // The Current check guards the call to Judge, which dereferences Current without a test.
        if (Phase != GamePhase.Playing || Stage is not TriviaStage.Asking || Current is null) return;
        if (choice < 0 || choice >= Current.Choices.Length) return;
        Judge(choice);
    }

    void Judge(int choice)
    {
        // Judge is reached only from Asking, which Run enters only with at least one question, so
        // Current is set.
        lastRight = choice == Current!.Answer;
        if (lastRight) Correct++;
        SoundPlayer.Shared.Play(lastRight ? GameSound.Correct : choice < 0 ? GameSound.TimeOut : GameSound.Wrong);
        Enter(new TriviaStage.Revealed(choice));
    }

    /// <summary>Refunds the point of one wrong pick a game.</summary>
    public void VoidQuestion()
    {
        // Refused unless the question is revealed with a real pick, no void is used yet, and the
        // pick was wrong; a timeout (-1) or a right answer cannot be voided.
        if (Stage is not TriviaStage.Revealed { Choice: >= 0 } revealed || Voided
            || revealed.Choice == Current?.Answer) return;
        VoidedIndex = Index;
        Correct++;
        MarkChanged();
    }

    public void Next()
    {
        if (Phase != GamePhase.Playing || Stage is not TriviaStage.Revealed) return;
        // With three parsed questions, answering Index 2 ends the game here instead of advancing.
        if (Index + 1 >= Questions.Count)
        {
            Score = Correct;
            // A refunded point counts toward the five, so four right plus one voided earns the
            // achievement.
            if (Correct == QuestionCount) Earned.Add(Achievement.TriviaAce);
            Finish();
            return;
        }
        Index++;
        TimeLeft = AnswerTime;
        Enter(new TriviaStage.Asking());
    }

    public override void KeyDown(GameKey key)
    {
        switch (Stage)
        {
            case TriviaStage.Asking:
                for (int i = 0; i < 4; i++)
                    if (key == GameKey.Letter((char)('a' + i)) || key == GameKey.Letter((char)('1' + i))) Answer(i);
                break;
            // Either Return or Space advances past a revealed answer.
            case TriviaStage.Revealed when key == GameKey.ReturnKey || key == GameKey.Space:
                Next();
                break;
            case TriviaStage.Failed when key == GameKey.ReturnKey:
                Retry();
                break;
        }
    }

    public BuddyPose Pose(double now, double clock)
    {
        var pose = new BuddyPose { LookX = 1 };
        switch (Stage)
        {
            case TriviaStage.Loading:
                pose.LookY = -1;
                pose.Mouth = MouthStyle.Wavy;
                pose.RaiseRight = true;
                break;
            case TriviaStage.Failed:
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Frown;
                break;
            case TriviaStage.Revealed:
                pose.Eyes = lastRight ? EyeStyle.Happy : EyeStyle.Sad;
                pose.Mouth = lastRight ? MouthStyle.Big : MouthStyle.Wavy;
                pose.Arms = lastRight ? ArmStyle.Up : ArmStyle.Rest;
                break;
            default:
                pose.Mouth = MouthStyle.Smile;
                // A blink lasts 0.12 s out of every 3.1 s of the clock.
                pose.Eyes = clock % 3.1 < 0.12 ? EyeStyle.Blink : EyeStyle.Open;
                break;
        }
        return pose;
    }

    /// <summary>A right answer makes the pet hop twice in its first 0.6 s.</summary>
    public double Hop(double now)
    {
        double t = now - mark;
        // |sin(t·π/0.3)| repeats every 0.3 s, so within 0.6 s there are two arcs peaking at 8
        // pixels near t = 0.15 and 0.45.
        return Stage is TriviaStage.Revealed && lastRight && t < 0.6 ? Math.Abs(Math.Sin(t * Math.PI / 0.3)) * 8 : 0;
    }
}
