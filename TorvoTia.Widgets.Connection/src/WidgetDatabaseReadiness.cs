namespace TorvoTia.Widgets.Connection;

/// <summary>Описывает состояние обязательной схемы выбранной базы.</summary>
public sealed record WidgetDatabaseReadiness(
    bool IsAdministrator,
    bool HasRequiredSchema,
    bool CanReadTemplates)
{
    /// <summary>Показывает готовность как администратору, так и именованному пользователю.</summary>
    public IReadOnlyList<WidgetDatabaseCheck> Checks { get; init; } = Array.Empty<WidgetDatabaseCheck>();
    /// <summary>
    /// Administrator status does not affect readiness directly; it only changes which checks count
    /// toward HasRequiredSchema.
    /// </summary>
    public bool IsReady => HasRequiredSchema && CanReadTemplates;
    /// <summary>Формирует короткое русское сообщение о несовместимости БД.</summary>
    public string GetMessageRu()
    {
        // A non-administrator always gets the generic message telling them to contact the
        // administrator, even when only read access is missing, because they cannot apply the
        // update script themselves.
        if (!IsAdministrator)
        {
            return "Система не готова к использованию с выбранной базой данных: обновление для виджетов отсутствует или доступ к его таблицам не предоставлен. Обратитесь к системному администратору.";
        }
        if (!HasRequiredSchema)
        {
            return "База данных не обновлена для TorvoTia Widgets: отсутствуют необходимые таблицы или поля для хранения настроек виджетов. Создайте резервную копию БД и выполните скрипт database\\TorvoTia.Widgets.Database.Update.sql.";
        }
        // Reached only by an administrator whose schema is complete; this text is also returned
        // when IsReady is true, so callers should check IsReady first.
        return "Нет доступа к чтению настроек виджетов. Проверьте права SELECT на dbo._SW_WidgetTemplates.";
    }
}

/// <summary>Описывает одну проверку готовности обязательной схемы БД.</summary>
public sealed record WidgetDatabaseCheck(
    string Name,
    bool Passed,
    bool IsAdministratorOnly);
