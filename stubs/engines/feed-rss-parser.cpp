// Stand-in for the feed-rss-parser engine: feed URL checks, the user's feed URL, and RSS 2.0 and
// Atom feeds turned into the track JSON the service reads.
#include "engine.hpp"

#include <nlohmann/json.hpp>
#include <pugixml.hpp>

#include <vector>

using nlohmann::json;

ENGINE_VERSION(smrss_)
ENGINE_FREE(smrss_)

namespace {

/// Splits an absolute URL into scheme, authority and the rest; false when it has no scheme.
bool split_url(const std::string& url, std::string& scheme, std::string& authority, std::string& rest)
{
    auto colon = url.find(':');
    if (colon == std::string::npos || colon == 0) return false;
    for (size_t i = 0; i < colon; ++i) {
        unsigned char c = url[i];
        if (!std::isalnum(c) && c != '+' && c != '-' && c != '.') return false;
    }
    scheme = url.substr(0, colon);
    rest = url.substr(colon + 1);
    authority.clear();
    if (rest.rfind("//", 0) == 0) {
        auto end = rest.find_first_of("/?#", 2);
        authority = rest.substr(2, end == std::string::npos ? std::string::npos : end - 2);
        rest = end == std::string::npos ? "" : rest.substr(end);
    }
    return true;
}

/// Drops "." and ".." segments from a path, as RFC 3986 resolution does.
std::string remove_dot_segments(const std::string& path)
{
    std::vector<std::string> segments;
    size_t start = 0;
    while (start <= path.size()) {
        auto slash = path.find('/', start);
        std::string segment = path.substr(start, slash == std::string::npos ? std::string::npos : slash - start);
        bool last = slash == std::string::npos;
        if (segment == "..") {
            if (segments.size() > 1) segments.pop_back();
            if (last) segments.push_back("");
        } else if (segment == ".") {
            if (last) segments.push_back("");
        } else {
            segments.push_back(segment);
        }
        if (last) break;
        start = slash + 1;
    }
    std::string out;
    for (size_t i = 0; i < segments.size(); ++i) out += (i == 0 ? "" : "/") + segments[i];
    return out;
}

/// The link resolved against the feed's URL when it is relative.
std::string resolve(const std::string& link, const std::string& base)
{
    std::string scheme, authority, rest;
    if (split_url(link, scheme, authority, rest)) return link;
    if (!split_url(base, scheme, authority, rest)) return link;
    if (link.rfind("//", 0) == 0) return scheme + ":" + link;
    std::string path = rest.substr(0, rest.find_first_of("?#"));
    std::string merged;
    if (link.empty() || link[0] == '?' || link[0] == '#') {
        return scheme + "://" + authority + path + link;
    } else if (link[0] == '/') {
        merged = link;
    } else {
        auto slash = path.rfind('/');
        merged = (slash == std::string::npos ? "/" : path.substr(0, slash + 1)) + link;
    }
    auto query = merged.find_first_of("?#");
    std::string tail = query == std::string::npos ? "" : merged.substr(query);
    return scheme + "://" + authority + remove_dot_segments(merged.substr(0, query)) + tail;
}

/// Seconds from "s", "m:ss" or "h:mm:ss"; 0 when the text is none of these.
double parse_duration(const std::string& value)
{
    double total = 0;
    int parts = 0;
    size_t start = 0;
    while (true) {
        auto colon = value.find(':', start);
        std::string part = value.substr(start, colon == std::string::npos ? std::string::npos : colon - start);
        char* end = nullptr;
        double number = std::strtod(part.c_str(), &end);
        if (part.empty() || *end != '\0' || number < 0 || ++parts > 3) return 0;
        total = total * 60 + number;
        if (colon == std::string::npos) return total;
        start = colon + 1;
    }
}

std::string trimmed(const char* value)
{
    std::string out = value;
    auto first = out.find_first_not_of(" \t\r\n");
    if (first == std::string::npos) return "";
    return out.substr(first, out.find_last_not_of(" \t\r\n") - first + 1);
}

/// The first of the named children's trimmed text that is not empty, or "".
std::string first_text(const pugi::xml_node& node, std::initializer_list<const char*> names)
{
    for (const char* name : names) {
        std::string value = trimmed(node.child(name).child_value());
        if (!value.empty()) return value;
    }
    return "";
}

/// Adds the entry as a track, unless it has no stream link; without an artist of its own it takes
/// the feed's.
void add_track(json& tracks, const pugi::xml_node& entry, const std::string& stream, const std::string& artist,
    const std::string& feedArtist, const std::string& feedUrl)
{
    if (stream.empty()) return;
    pugi::xml_node title = entry.child("title");
    tracks.push_back({
        {"title", title ? json(trimmed(title.child_value())) : json(nullptr)},
        {"artist", artist.empty() ? feedArtist : artist},
        {"streamURL", resolve(stream, feedUrl)},
        {"duration", parse_duration(trimmed(entry.child("itunes:duration").child_value()))},
    });
}

std::string atom_author(const pugi::xml_node& node)
{
    return trimmed(node.child("author").child("name").child_value());
}

}  // namespace

ENGINE_EXPORT int smrss_validate_feed_url(const char* url)
{
    std::string scheme, authority, rest;
    if (!split_url(engine::text(url), scheme, authority, rest)) return 1;
    for (char& c : scheme) c = static_cast<char>(std::tolower(static_cast<unsigned char>(c)));
    if (scheme != "http" && scheme != "https") return 2;
    auto at = authority.find('@');
    std::string host = at == std::string::npos ? authority : authority.substr(at + 1);
    host = host.rfind('[', 0) == 0 ? host.substr(1, host.find(']') - 1) : host.substr(0, host.find(':'));
    return host.empty() ? 3 : 0;
}

ENGINE_EXPORT char* smrss_build_user_feed_url(const char* base, const char* userId, const char* slug)
{
    std::string user = engine::text(userId), name = engine::text(slug);
    if (user.empty() || name.empty()) return nullptr;
    return engine::give(engine::trim_base(base) + "/" + engine::percent_encode(user) + "/" +
        engine::percent_encode(name) + ".rss");
}

ENGINE_EXPORT char* smrss_parse_feed_json(const char* xml, size_t xmlLen, const char* feedUrl)
{
    pugi::xml_document doc;
    if (xml == nullptr || !doc.load_buffer(xml, xmlLen)) return nullptr;
    std::string base = engine::text(feedUrl);
    json tracks = json::array();
    pugi::xml_node root = doc.document_element();
    if (std::strcmp(root.name(), "rss") == 0) {
        pugi::xml_node channel = root.child("channel");
        std::string feedArtist = first_text(channel, {"itunes:author", "author", "dc:creator"});
        for (pugi::xml_node item : channel.children("item")) {
            add_track(tracks, item, item.child("enclosure").attribute("url").value(),
                first_text(item, {"itunes:author", "author", "dc:creator"}), feedArtist, base);
        }
    } else if (std::strcmp(root.name(), "feed") == 0) {
        std::string feedArtist = atom_author(root);
        for (pugi::xml_node entry : root.children("entry")) {
            add_track(tracks, entry, entry.find_child_by_attribute("link", "rel", "enclosure").attribute("href").value(),
                atom_author(entry), feedArtist, base);
        }
    } else {
        return nullptr;
    }
    return engine::give(json{{"tracks", tracks}}.dump());
}

ENGINE_EXPORT int smrss_selftest()
{
    const char feed[] =
        "<rss version=\"2.0\"><channel><itunes:author>Band</itunes:author>"
        "<item><title>One</title><enclosure url=\"../a/one.mp3\"/><itunes:duration>1:02:03</itunes:duration></item>"
        "<item><title>No stream</title></item></channel></rss>";
    char* out = smrss_parse_feed_json(feed, sizeof feed - 1, "https://host/feeds/x/feed.rss");
    if (out == nullptr) return 1;
    json parsed = json::parse(out, nullptr, false);
    smrss_free(out);
    json expected = {{"tracks", {{{"title", "One"}, {"artist", "Band"},
        {"streamURL", "https://host/feeds/a/one.mp3"}, {"duration", 3723.0}}}}};
    if (parsed != expected) return 2;
    char* url = smrss_build_user_feed_url("https://dist/music", "u 1", "all");
    bool urlOk = url != nullptr && std::strcmp(url, "https://dist/music/u%201/all.rss") == 0;
    smrss_free(url);
    if (!urlOk) return 3;
    return smrss_validate_feed_url("https://host/feed.rss") == 0 && smrss_validate_feed_url("ftp://host/") != 0 &&
        smrss_validate_feed_url("http:///x") != 0 ? 0 : 4;
}
