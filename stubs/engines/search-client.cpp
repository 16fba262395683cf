// Stand-in for the search-client engine: the hub's search URL, and its albums and artists reply
// joined into one catalogue list.
#include "engine.hpp"

#include <nlohmann/json.hpp>

using nlohmann::json;

ENGINE_VERSION(smsrch_)
ENGINE_FREE(smsrch_)

namespace {

/// The objects of the reply's array under key; an absent or other value gives none.
json objects_of(const json& reply, const char* key)
{
    json out = json::array();
    auto found = reply.find(key);
    if (found == reply.end() || !found->is_array()) return out;
    for (const json& entry : *found) {
        if (entry.is_object()) out.push_back(entry);
    }
    return out;
}

}  // namespace

ENGINE_EXPORT char* smsrch_build_search_url(const char* hubBase, const char* query)
{
    std::string text = engine::text(query);
    if (text.find_first_not_of(" \t\r\n") == std::string::npos) return nullptr;
    return engine::give(engine::trim_base(hubBase) + "/api/search?q=" + engine::percent_encode(text));
}

/// Albums as {title, artist}, then artists as {name}.
ENGINE_EXPORT char* smsrch_normalize_unified_results_json(const char* rawJson, size_t len)
{
    if (rawJson == nullptr) return nullptr;
    json raw = json::parse(rawJson, rawJson + len, nullptr, false);
    if (!raw.is_object()) return nullptr;
    json catalogue = json::array();
    for (const json& album : objects_of(raw, "albums")) {
        catalogue.push_back({{"title", engine::string_or_empty(album, "title")}, {"artist", engine::string_or_empty(album, "artist")}});
    }
    for (const json& artist : objects_of(raw, "artists")) {
        catalogue.push_back({{"name", engine::string_or_empty(artist, "name")}});
    }
    return engine::give(json{{"catalogue", catalogue}}.dump());
}

ENGINE_EXPORT int smsrch_selftest()
{
    const std::string raw = R"({"artists":[{"name":"Ann"}],"albums":[{"title":"Blue","artist":"Ann","year":1}]})";
    char* out = smsrch_normalize_unified_results_json(raw.data(), raw.size());
    char* url = smsrch_build_search_url("https://hub", "a b");
    bool ok = out != nullptr && url != nullptr &&
        json::parse(out) == json::parse(R"({"catalogue":[{"title":"Blue","artist":"Ann"},{"name":"Ann"}]})") &&
        std::string(url) == "https://hub/api/search?q=a%20b" &&
        smsrch_build_search_url("https://hub", "  ") == nullptr &&
        smsrch_normalize_unified_results_json("[]", 2) == nullptr;
    smsrch_free(out);
    smsrch_free(url);
    return ok ? 0 : 1;
}
