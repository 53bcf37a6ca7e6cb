/*
 * Runs one round of 20 Questions as a state machine over QuestionStage. Begin20, Retry and Advance
 * call RequestTurn, which builds a prompt from the turn history and starts Run in the background.
 * Run hands the backend's reply to Apply or its error to Fail. Apply parses the reply, may re-ask
 * once, and otherwise shows an Asking or Guess stage. Answer and JudgeGuess append to the history,
 * and then either end the game or call Advance, which requests the next turn or switches to GiveUp
 * once Limit turns are recorded. A generation counter, bumped on every cancellation, lets late
 * replies and timers from an abandoned turn be dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FenneFen
{
    // The 20 Questions game. The user thinks of a secret, the companion tries to work
    // out what it is, and the user answers Yes / No / Sort of / Don't know. The backend
    // picks every question from the answers so far, so the model sees the whole history
    // on each turn. Out of turns, the companion gives up and asks for the answer.
    //
    // A repeated question, or a question on the final turn, is asked again once. Anything
    // else that breaks the turn shows the error with a retry button rather than silently
    // spending one of the remaining turns.
    public sealed class TwentyQuestionsSession : GameSession
    {
        // One question and the answer it drew.
        public sealed record Turn(string Text, string Answer, bool IsGuess);

        /// <summary>
        /// The private constructor means only the records nested here can derive from
        /// QuestionStage, so the type checks on stage in KeyDown, TurnNumber and WantsText work
        /// over a closed set of cases.
        /// </summary>
        public abstract record QuestionStage
        {
            private QuestionStage() { }

            // Nothing asked yet. Also where a new game starts.
            public sealed record Intro : QuestionStage;
            /// <summary>
            /// Set by RequestTurn while Run waits on the backend; KeyDown has no case for it, so
            /// keys do nothing here.
            /// </summary>
            public sealed record Loading : QuestionStage;
            // The error is shown, never hidden: the user has to know a turn went missing.
            public sealed record Failed(string Message) : QuestionStage;
            /// <summary>
            /// Holds the question text as Parse returned it; Answer reads it back to record the
            /// turn.
            /// </summary>
            public sealed record Asking(string Text) : QuestionStage;
            // A guess. The user confirms it rather than answering it.
            public sealed record Guess(string Text) : QuestionStage;
            /// <summary>
            /// Set only by a confirmed guess; FinishSoon ends the game from here after WonDelay.
            /// </summary>
            public sealed record Won : QuestionStage;
            // Limit turns used up. The user types the secret in.
            public sealed record GiveUp : QuestionStage;
        }

        // The answers the player can give. Index 0 is the primary action.
        public static readonly string[] Answers = { "Yes", "No", "Sort of", "Don't know" };

        /// <summary>
        /// Each value picks one branch in Pose, and SetMood stamps the time of each change so the
        /// pose can time effects from it.
        /// </summary>
        public enum Mood
        {
            Idle,      // Sitting
            Thinking,  // Working out the next question
            Curious,   // Asking one
            Excited,   // Got it right, or is about to guess
            Sad,       // Something went wrong
            Dizzy,     // Out of turns
        }

        /// <summary>
        /// Caps the number of turns in history, guesses included: Advance gives up once history
        /// holds this many, and BuildPrompt and Apply treat turn Limit as the one that must be a
        /// guess.
        /// </summary>
        public const int Limit = 20;

        // Answered questions are worth one point each, up to this many. It is also the
        // turn from which a bare "Is it a X?" counts as a guess.
        public const int ScoreCap = 15;

        public TwentyQuestionsSession(MiniGame game) : base(game) { }

        // Where the companion gets its answer from. Swap it for a stub in tests.
        public Func<ChatBackend> MakeBackend { get; set; } = () => ChatBackends.Current;
        // How long a question is allowed to take before the turn fails.
        public TimeSpan LoadLimit { get; set; } = TimeSpan.FromSeconds(45);
        // How long to linger after a correct guess before the game ends on its own.
        public TimeSpan WonDelay { get; set; } = TimeSpan.FromSeconds(2.4);

        // The persona and the reply format the companion plays by.
        public static string SystemPrompt =>
            $"You are {PetName.Current}, a playful pixel " +
            $"{GameProgress.Shared.ShownLook.Skin.Species.Name.ToLowerInvariant()}" +
            " playing 20 Questions. The user secretly thinks of a thing: an object, " +
            "animal, food, place, famous person, character, or anything else. Ask clever " +
            "yes/no questions that narrow it down fast, then guess. Always reply with " +
            "exactly one JSON object and nothing else, no markdown, even for a plain " +
            "question: {\"type\":\"question\",\"text\":\"...\"} or " +
            "{\"type\":\"guess\",\"text\":\"Is it a ...?\"}. Keep text under 90 characters.";

        // Every prompt sent, without the persona. Exposed so tests can see
        // what would have gone over the wire.
        public System.Collections.Generic.List<string> Prompts { get; } = new();

        // Lets a test type the secret into the field directly, where a keystroke
        // handler would need a live window.
        public string TypedSecret { get; set; } = "";

        public QuestionStage Stage => stage;
        public IReadOnlyList<Turn> History => history;
        public Mood CurrentMood => mood;
        public int FocusToken => focusToken;
        public string Secret => secret;
        public bool GuessedIt => guessedIt;
        // Whether the current failure is worth retrying.
        public bool CanRetry => canRetry;

        // Driven by replies and keypresses, not a frame loop.
        public override bool NeedsLoop => false;

        // The give-up screen shows a text box for the secret.
        public override bool WantsText => stage is QuestionStage.GiveUp;

        public override bool BoardShowsScore => true;

        public override string OverTitle => guessedIt ? PetName.Current + " read your mind" : "You stumped " + PetName.Current;

        /// <summary>
        /// Picks one of three endings. A correct guess reports the history length, which counts
        /// wrong guesses too, so a win on turn 7 after one wrong guess reads "got it in 7
        /// questions". Otherwise a typed secret is echoed back, and an empty one falls through to
        /// the stock line.
        /// </summary>
        public override string OverDetail
        {
            get
            {
                if (guessedIt)
                    return PetName.Current + " got it in " + history.Count + " question" + (history.Count == 1 ? "" : "s");
                if (secret.Length > 0)
                    return "It was " + secret + ". " + PetName.Current + " never saw that coming";
                return PetName.Current + " couldn't figure it out in " + Limit + " questions";
            }
        }

        public override Avalonia.Controls.Control Board() => new TwentyQuestionsBoard(this);

        /// <summary>
        /// Cancels any turn or win timer still running, which also bumps the generation so their
        /// late results are ignored. It then resets the history, secret and mood to a fresh Intro.
        /// </summary>
        public override void SetUp()
        {
            CancelTask();
            stage = new QuestionStage.Intro();
            history = new List<Turn>();
            secret = "";
            TypedSecret = "";
            guessedIt = false;
            SetMood(Mood.Idle);
            // Without a chat backend the questions can't be chosen, and the board has
            // to say so rather than hand the user a "Go!" that can't do anything.
            string gate = MakeBackend().GameUnavailableReason;
            if (gate != null)
                stage = new QuestionStage.Failed(gate);
        }

        /// <summary>
        /// Asks the backend factory afresh on each read, so it reflects whichever backend is
        /// current at that moment.
        /// </summary>
        public bool IsUnavailable => MakeBackend().GameUnavailableReason != null;

        public override void CleanUp() => CancelTask();

        /// <summary>
        /// Cancelling the token stops a pending Run or FinishSoon. Bumping generation makes any
        /// result they still deliver fail the gen check in Apply, Fail and FinishSoon.
        /// </summary>
        void CancelTask()
        {
            task?.Cancel();
            task = null;
            generation++;
        }

        void SetMood(Mood next) { mood = next; moodAt = Uptime; }

        // The turn being played: the one in progress, or the last one once the game
        // has stopped asking.
        public int TurnNumber => stage is QuestionStage.Asking or QuestionStage.Guess
                                          or QuestionStage.Loading or QuestionStage.Failed
            ? history.Count + 1
            : history.Count;

        Mood mood = Mood.Idle;
        // When the mood last changed, so animations can be timed since then.
        double moodAt = Uptime;
        QuestionStage stage = new QuestionStage.Intro();
        List<Turn> history = new();
        string secret = "";
        // Bumped when the secret box appears, so the board knows to focus it.
        int focusToken;
        // Whether the failure can be retried, so a dead backend isn't offered up as a
        // button that can't work.
        bool canRetry = true;
        bool guessedIt = false;
        // Whether the current turn is already a re-ask, so a bad reply is only asked
        // again once.
        bool reasked = false;
        /// <summary>
        /// The cancellation source for the one background job in flight, either a backend request
        /// or the win delay; replaced each time one starts.
        /// </summary>
        CancellationTokenSource task;
        /// <summary>
        /// Incremented by CancelTask; each background job remembers the value it started under and
        /// acts only while it still matches.
        /// </summary>
        int generation;

        public void Begin20()
        {
            if (Phase != GamePhase.Playing) return;

            // Only the intro does this: once a question is up, re-firing here would
            // cancel the turn in flight.
            if (!(stage is QuestionStage.Intro)) return;
            SoundPlayer.Shared.Play(GameSound.Go);
            RequestTurn();
        }

        public void Retry()
        {
            // Blocks a retry while the backend reports itself unavailable, so the Failed stage
            // that SetUp shows for a missing backend stays put.
            if (Phase != GamePhase.Playing || IsUnavailable) return;
            // canRetry is false after an error QuizText.IsHopeless flags, so Enter or the button
            // does nothing then.
            if (!(stage is QuestionStage.Failed) || !canRetry) return;
            RequestTurn();
        }

        // Asks the backend for the next question or guess.
        void RequestTurn(string note = "")
        {
            // Cancelling first bumps generation, so the gen captured below belongs to this request
            // alone and any reply from the previous one is discarded.
            CancelTask();
            // Cleared again only by Fail, for a hopeless error.
            canRetry = true;
            stage = new QuestionStage.Loading();
            SetMood(Mood.Thinking);
            int gen = generation;
            // The note, used by Apply's re-asks, goes after the pacing line so it is the last
            // thing the model reads; the recorded prompt includes it.
            string prompt = BuildPrompt() + note;
            Prompts.Add(prompt);

            var cts = new CancellationTokenSource();
            task = cts;
            // Not awaited: Run reports back only through Apply or Fail, and both check gen.
            _ = Run(prompt, gen, cts.Token);
            MarkChanged();
        }

        async Task Run(string prompt, int gen, CancellationToken token)
        {
            ChatBackend backend = MakeBackend();
            try
            {
                string text = await QuizText.AskQuick(backend, prompt, SystemPrompt, LoadLimit, token);
                Apply(text, gen);
            }
            catch (SlowReplyException)
            {
                // A SlowReplyException is offered as a retry without consulting IsHopeless.
                Fail(PetName.Current + " is thinking too hard. Try again?", gen, retryable: true);
            }
            catch (Exception ex)
            {
                // A cancelled request ends quietly, since a newer turn or a new game has taken
                // over.
                if (token.IsCancellationRequested) return;
                // Errors that QuizText.IsHopeless flags leave canRetry false, so no retry is
                // offered.
                Fail(backend.FriendlyMessage(ex), gen, retryable: !QuizText.IsHopeless(ex));
            }
        }

        // Builds the prompt from the history. The backend is stateless, so the model
        // only knows what is in here.
        public string BuildPrompt()
        {
            // The turn being asked for, one past the recorded history.
            int turn = history.Count + 1;

            var sb = new List<string>();
            for (int i = 0; i < history.Count; i++)
            {
                var t = history[i];
                // Numbered from 1, as in "3. Guess: Is it a cat? Answer: No, wrong guess", so the
                // model can tell questions from failed guesses.
                sb.Add(t.IsGuess ? $"{i + 1}. Guess: {t.Text} Answer: {t.Answer}"
                                 : $"{i + 1}. Q: {t.Text} Answer: {t.Answer}");
            }
            string log = sb.Count == 0 ? "No questions yet." : string.Join("\n", sb);

            // Pacing by turn: turns 1 to 4 start broad, 5 to 10 halve the options, 11 to 15 narrow
            // hard, 16 to 19 guess unless one question clearly splits, and turn 20 must be a
            // guess.
            string pace = turn < 5 ? "Start broad: living or not, size, where it is found, what it is used for."
                        : turn <= 10 ? "Narrow it down with questions that split the remaining options roughly in half."
                        : turn <= 15 ? "Narrow down hard. Guess as soon as you have a strong candidate."
                        : turn < Limit ? "You are almost out of turns. Guess your best candidate now unless one question would clearly split the last few options."
                        : "This is the last turn, so you must make a guess now.";

            return $"We are playing 20 Questions. This is turn {turn} of {Limit}.\n" +
                   $"History so far:\n{log}\n\n" +
                   $"Give turn {turn}. {pace} Never repeat a question or a wrong guess.";
        }

        // Applies one parsed reply and decides what happens next.
        public void Apply(string? text, int? gen = null)
        {
            // A reply carrying an old generation belongs to a cancelled turn and is ignored; with
            // no gen, as from a direct call, the check is skipped.
            if (gen.HasValue && gen.Value != generation) return;
            if (Phase != GamePhase.Playing) return;
            // Parse gets the coming turn number so that a bare "Is it a X?" counts as a guess only
            // from turn ScoreCap on.
            var item = Parse(text, history.Count + 1);
            if (item == null)
            {
                // A turn that can't be read is shown as a failure the user can retry.
                Fail(PetName.Current + " got its thoughts tangled. Try again?", gen);
                return;
            }
            (string itemText, bool isGuess) = item.Value;
            // True on turn 20, when history holds 19 entries.
            bool finalTurn = history.Count + 1 >= Limit;

            // Once reasked is set for the single retry, a reply that still repeats, or is still a
            // question on the final turn, is accepted as it is. Answering such a last question
            // fills history to Limit, and Advance gives up.
            if (!reasked)
            {
                // A question matching an earlier turn gets one retry. A repeated guess
                // is let through as it is.
                if (!isGuess && IsRepeat(itemText, history))
                {
                    reasked = true;
                    RequestTurn(" Your last reply repeated an earlier question. Ask a " +
                        "different question.");
                    return;
                }
                // A question on the last turn is not an answer to anything.
                if (!isGuess && finalTurn)
                {
                    reasked = true;
                    RequestTurn(" This is the final turn. Reply with type guess only.");
                    return;
                }
            }
            // Cleared once a reply is accepted, so the next turn gets its own re-ask.
            reasked = false;

            if (isGuess)
            {
                stage = new QuestionStage.Guess(itemText);
                SetMood(Mood.Excited);
                SoundPlayer.Shared.Play(GameSound.Boing);
            }
            else
            {
                stage = new QuestionStage.Asking(itemText);
                SetMood(Mood.Curious);
                SoundPlayer.Shared.Play(GameSound.Bubble);
            }
            // Stays Playing until the user answers or confirms.
            MarkChanged();
        }

        /// <summary>
        /// Same stale-generation and phase guards as Apply; clearing reasked gives the retried turn
        /// its one re-ask again.
        /// </summary>
        void Fail(string message, int? gen, bool retryable = true)
        {
            if (gen.HasValue && gen.Value != generation) return;
            if (Phase != GamePhase.Playing) return;
            reasked = false;
            canRetry = retryable;
            stage = new QuestionStage.Failed(message);
            SetMood(Mood.Sad);
            SoundPlayer.Shared.Play(GameSound.Wrong);
            MarkChanged();
        }

        // Pulls the question apart. Tolerates an object the model wrapped in other
        // text, and a guess sent as a bare question ("Is it a bear?") or as a
        // "my guess is" line.
        // The text and whether it is a guess, or null when nothing readable came back.
        public static (string Text, bool IsGuess)? Parse(string? text, int turn = 1)
        {
            // When ObjectSlice returns null, or what it returns does not make a usable object, the
            // text falls through to the plain-text path below.
            string? slice = QuizText.ObjectSlice(text);
            if (slice != null)
            {
                JsonNode? node;
                // Malformed JSON is treated like no object at all rather than thrown to the
                // caller.
                try { node = JsonNode.Parse(slice); }
                catch (System.Text.Json.JsonException) { node = null; }

                // Accepted only if text is a JSON string that is non-empty after trimming; a
                // number, null or blank string there fails the match.
                if (node is JsonObject obj
                    && obj["text"] is JsonValue tv
                    && tv.GetValueKind() is System.Text.Json.JsonValueKind.String
                    && tv.GetValue<string>().Trim() is { Length: > 0 } raw)
                {
                    // A missing or non-string type counts as a question, and lowering first means
                    // "Guess" and "GUESS" both mark a guess.
                    string kind = obj["type"] is JsonValue kv && kv.GetValueKind() is System.Text.Json.JsonValueKind.String
                                  ? kv.GetValue<string>().ToLowerInvariant() : "question";
                    // The text is cut to 140 by QuizText.Prefix.
                    return (QuizText.Prefix(raw, 140), kind == "guess");
                }
            }

            string bare = (text ?? "").Trim();
            // Plain text is taken only if it is non-empty, under 140 by QuizText.Count, and free
            // of braces, so the remains of a broken object never become a question.
            if (bare.Length > 0 && QuizText.Count(bare) < 140 && !bare.Contains('{'))
            {
                // At turn 16 "Is it a bear?" comes back as a guess; at turn 3 it is still taken,
                // but as a question, because it ends with a question mark.
                bool guess = IsPlainGuess(bare, turn);
                // Only a question or a recognisable guess is taken, so stray prose
                // never becomes a question.
                if (guess || bare.EndsWith('?'))
                    return (bare, guess);
            }

            return null;
        }

        public static bool IsPlainGuess(string text, int turn)
        {
            // Lowered once so every lead-in below matches regardless of case; the four explicit
            // lead-ins mark a guess on any turn.
            string lower = text.ToLowerInvariant();
            if (lower.StartsWith("my guess is", StringComparison.Ordinal) ||
                lower.StartsWith("guess:", StringComparison.Ordinal) ||
                lower.StartsWith("my final guess", StringComparison.Ordinal) ||
                lower.StartsWith("are you thinking of", StringComparison.Ordinal))
                return true;

            // A short "Is it a X?" is also a perfectly good question in the middle of a
            // game, and this is how a guess sent without the type flag is recognised, so
            // it is only taken this late.
            if (turn < ScoreCap) return false;
            // Both articles are tried, and the first lead that matches decides the result.
            foreach (string lead in new[] { "is it a ", "is it an " })
            {
                if (!lower.StartsWith(lead, StringComparison.Ordinal)) continue;
                string thing = lower[lead.Length..];
                // Drops the last character, the question mark in the usual case, then trims
                // spaces. "is it a polar bear?" leaves "polar bear", two words, so it is a guess,
                // while "is it a dog or a cat?" leaves four words and is not.
                thing = (thing.Length > 0 ? thing[..^1] : thing).Trim(' ');
                int words = thing.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                return words is >= 1 and <= 2 && !thing.Contains(" or ");
            }
            return false;
        }

        // Compares two texts the way a person would, so "Apple?" and "apple" are
        // the same.
        public static string Normalized(string text) =>
            new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// <summary>
        /// Compares the normalized text against every earlier turn, guesses included, so "Is it
        /// ALIVE?" repeats "is it alive", both becoming "isitalive".
        /// </summary>
        public static bool IsRepeat(string text, IReadOnlyList<Turn> history)
        {
            string key = Normalized(text);
            foreach (var past in history)
                if (Normalized(past.Text) == key) return true;
            return false;
        }

        // Questions answered, not counting guesses, capped at ScoreCap.
        public int AnsweredScore => Math.Min(ScoreCap, history.Count(t => !t.IsGuess));

        // The user answered the current question.
        public void Answer(int index)
        {
            if (Phase != GamePhase.Playing) return;
            if (stage is not QuestionStage.Asking asking) return;
            // Out-of-range indexes are ignored; the index maps straight into Answers, so 0 is Yes
            // and 3 is Don't know.
            if (index < 0 || index >= Answers.Length) return;
            // Records the question's own text, which IsRepeat and BuildPrompt later read.
            history.Add(new Turn(asking.Text, Answers[index], false));
            SoundPlayer.Shared.Play(GameSound.Select, index * 2);
            // Advance either gives up, if this was turn Limit, or starts the next request.
            Advance();
        }

        // The user confirms or denies the companion's guess.
        public void JudgeGuess(bool right)
        {
            if (Phase != GamePhase.Playing) return;
            if (stage is not QuestionStage.Guess guess) return;
            // A judged guess closes the turn, so the next one gets a fresh re-ask.
            reasked = false;

            if (right)
            {
                history.Add(new Turn(guess.Text, "Yes, correct", true));
                guessedIt = true;
                // Score counts only answered questions: 18 questions and then a correct guess
                // score min(15, 18) = 15.
                Score = AnsweredScore;
                Earned.Add(Achievement.MindReader);
                stage = new QuestionStage.Won();
                SetMood(Mood.Excited);
                SoundPlayer.Shared.Play(GameSound.Win);
                // The win delay runs as the background job under the current generation, so
                // starting a new game cancels it before it can call Finish.
                int gen = generation;
                var cts = new CancellationTokenSource();
                task = cts;
                _ = FinishSoon(gen, cts.Token);
                MarkChanged();
            }
            else
            {
                // A wrong guess stays in the history, so BuildPrompt shows it to the model and it
                // uses up a turn toward Limit.
                history.Add(new Turn(guess.Text, "No, wrong guess", true));
                SoundPlayer.Shared.Play(GameSound.Wrong);
                Advance();
            }
        }

        async Task FinishSoon(int gen, CancellationToken token)
        {
            // Waits out the delay, and any pause after it, before ending the game.
            try
            {
                await Task.Delay(WonDelay, token);
                // While paused the game is held in Won, polling every quarter second; a generation
                // change or cancellation ends the wait.
                while (gen == generation && IsPaused && !token.IsCancellationRequested)
                    await Task.Delay(TimeSpan.FromSeconds(0.25), token);
            }
            catch (OperationCanceledException) { /* Played again before the delay ended */ }
            // Also reached after a cancellation, so this check is what keeps an abandoned win from
            // finishing a newer game.
            if (gen != generation || Phase != GamePhase.Playing) return;
            Finish();
        }

        // After an answer: run out of turns and the companion gives up, or ask the
        // next question.
        void Advance()
        {
            // Guesses count as turns, so 17 questions and 3 wrong guesses also end here.
            if (history.Count >= Limit)
            {
                stage = new QuestionStage.GiveUp();
                // Tells the board to focus the secret box.
                focusToken++;
                SetMood(Mood.Dizzy);
                SoundPlayer.Shared.Play(GameSound.Lose);
                MarkChanged();
            }
            else
            {
                RequestTurn();
            }
        }

        // The user typed what they were thinking of. The score stands whether or not
        // they tell us. Goes through Finish, so the game ends the usual way.
        public void RevealSecret()
        {
            if (Phase != GamePhase.Playing) return;
            if (stage is not QuestionStage.GiveUp) return;
            // Trimmed and cut to 60 by QuizText.Prefix; an empty entry is allowed and makes
            // OverDetail use its fallback line.
            secret = QuizText.Prefix(TypedSecret.Trim(), 60);
            Score = AnsweredScore;
            Finish();
        }

        // Keyboard shortcuts: y/n/s/d or 1-4 answer the current question, y/c or n
        // judge a guess, Enter goes forward on whatever is up.
        public override void KeyDown(GameKey key)
        {
            // Loading and Won have no case, so keys do nothing while a request runs or the win
            // delay plays out.
            switch (stage)
            {
                case QuestionStage.Intro:
                    if (key == GameKey.ReturnKey || key == GameKey.Space) Begin20();
                    break;
                case QuestionStage.Asking:
                    if (key == GameKey.Letter('y') || key == GameKey.Letter('1')) Answer(0);
                    else if (key == GameKey.Letter('n') || key == GameKey.Letter('2')) Answer(1);
                    else if (key == GameKey.Letter('s') || key == GameKey.Letter('3')) Answer(2);
                    else if (key == GameKey.Letter('d') || key == GameKey.Letter('4')) Answer(3);
                    break;
                case QuestionStage.Guess:
                    if (key == GameKey.Letter('y') || key == GameKey.Letter('c')) JudgeGuess(true);
                    else if (key == GameKey.Letter('n')) JudgeGuess(false);
                    break;
                case QuestionStage.Failed:
                    // Retry itself checks canRetry and whether the backend is available.
                    if (key == GameKey.ReturnKey || key == GameKey.Space) Retry();
                    break;
                case QuestionStage.GiveUp:
                    if (key == GameKey.ReturnKey) RevealSecret();
                    break;
            }
        }

        // The pose for the current state, for the companion sprite to draw.
        public BuddyPose Pose(double now, double clock)
        {
            // Time since the last mood change; only Curious reads it, to show wide eyes for the
            // first 0.3 after the change.
            double t = now - moodAt;
            var p = new BuddyPose();
            switch (mood)
            {
                case Mood.Idle:
                    p.Mouth = MouthStyle.Smile;
                    // Blinks for 0.12 out of every 3.1 of clock.
                    p.Eyes = clock % 3.1 < 0.12 ? EyeStyle.Blink : EyeStyle.Open;
                    p.LookX = 1;
                    break;
                case Mood.Thinking:
                    p.LookX = 1; p.LookY = -1;
                    p.Mouth = MouthStyle.Wavy;
                    p.RaiseRight = true;
                    // The parity of clock times 2 shifts the body by one step on alternating
                    // halves of each clock unit.
                    p.BodyShift = (int)(clock * 2) % 2 == 0 ? 0 : -1;
                    break;
                case Mood.Curious:
                    p.Eyes = t < 0.3 ? EyeStyle.Wide : EyeStyle.Open;
                    p.Mouth = MouthStyle.Small;
                    p.LookX = 1;
                    break;
                case Mood.Excited:
                    p.Eyes = EyeStyle.Happy;
                    p.Mouth = MouthStyle.Big;
                    p.Arms = ArmStyle.High;
                    p.Blush = true;
                    // Same bob as Thinking but driven by clock times 8, four times as fast.
                    p.BodyShift = (int)(clock * 8) % 2 == 0 ? -1 : 0;
                    break;
                case Mood.Sad:
                    p.Eyes = EyeStyle.Squint;
                    p.Mouth = MouthStyle.Frown;
                    break;
                case Mood.Dizzy:
                    p.Eyes = EyeStyle.Dizzy;
                    p.Mouth = MouthStyle.Wavy;
                    break;
            }
            return p;
        }
    }
}
