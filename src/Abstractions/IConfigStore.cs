/*
 * Contract for loading, saving and opening the application configuration.
 */
using TalveVia.Domain.Configuration;

namespace TalveVia.Abstractions;

public interface IConfigStore
{
    AppConfig Load();
    void Save(AppConfig config);
    void Open();
}
