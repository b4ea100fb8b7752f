/*
 * Records one chatbot exchange: the question and response, the answering model, token counts, the
 * user and the time, a question-type label with a follow-up answer, and a ClarifyRespondedTo flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models.AnomalyDetection;

public class ChatBotDialogue
{
    [Key]
    public long Id { get; set; }

    [MaxLength(500)]
    public string? Question { get; set; }

    [MaxLength(5000)]
    public string? Response { get; set; }

    [MaxLength(50)]
    public string? AiModel { get; set; }

    public int? PromptTokens { get; set; }

    public int? GenerationTokens { get; set; }

    [MaxLength(50)]
    public string? Username { get; set; }

    /// <summary>
    /// Set to UTC now at construction; rows loaded from the database replace it.
    /// </summary>
    public DateTime DialogueTime { get; set; } = DateTime.UtcNow;

    [MaxLength(25)]
    public string? QuestionType { get; set; }

    [MaxLength(5000)]
    public string? QuestionResponse { get; set; }

    public bool ClarifyRespondedTo { get; set; }
}
