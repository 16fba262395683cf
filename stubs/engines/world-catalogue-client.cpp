// Stand-in for the world-catalogue-client engine: the hub's shelves URL, and its shelves reply
// turned into the titled rows the Explore page lists.
#include "engine.hpp"

#include <nlohmann/json.hpp>

using nlohmann::json;

ENGINE_VERSION(smwld_)
ENGINE_FREE(smwld_)

ENGINE_EXPORT char* smwld_build_shelves_url(const char* hubBase, int limit, const char* genresCsv)
{
    std::string genres = engine::text(genresCsv);
    if (limit < 1 || genres.empty()) return nullptr;
    return engine::give(engine::trim_base(hubBase) + "/api/shelves?limit=" + std::to_string(limit) +
        "&genres=" + engine::percent_encode(genres));
}

/// A shelf's title falls back to its genre; entries that are not objects are dropped.
ENGINE_EXPORT char* smwld_normalize_shelves_json(const char* rawJson, size_t len)
{
    if (rawJson == nullptr) return nullptr;
    json raw = json::parse(rawJson, rawJson + len, nullptr, false);
    if (!raw.is_object() || !raw.contains("shelves") || !raw["shelves"].is_array()) return nullptr;
    json shelves = json::array();
    for (const json& shelf : raw["shelves"]) {
        if (!shelf.is_object()) continue;
        std::string title = engine::string_or_empty(shelf, "title");
        json items = json::array();
        if (shelf.contains("albums") && shelf["albums"].is_array()) {
            for (const json& album : shelf["albums"]) {
                if (album.is_object()) {
                    items.push_back({{"title", engine::string_or_empty(album, "title")},
                        {"artist", engine::string_or_empty(album, "artist")}});
                }
            }
        }
        shelves.push_back({{"title", title.empty() ? engine::string_or_empty(shelf, "genre") : title}, {"items", items}});
    }
    return engine::give(json{{"shelves", shelves}}.dump());
}

ENGINE_EXPORT int smwld_selftest()
{
    const std::string raw = R"({"shelves":[{"genre":"jazz","albums":[{"id":1,"title":"A","year":1959},2]},3]})";
    char* out = smwld_normalize_shelves_json(raw.data(), raw.size());
    char* url = smwld_build_shelves_url("https://hub", 8, "rock,jazz");
    bool ok = out != nullptr && url != nullptr &&
        json::parse(out) == json::parse(R"({"shelves":[{"title":"jazz","items":[{"title":"A","artist":""}]}]})") &&
        std::string(url) == "https://hub/api/shelves?limit=8&genres=rock%2Cjazz" &&
        smwld_build_shelves_url("https://hub", 0, "rock") == nullptr &&
        smwld_normalize_shelves_json("[]", 2) == nullptr;
    smwld_free(out);
    smwld_free(url);
    return ok ? 0 : 1;
}
