// Shared pieces of the seven native engine stand-ins (the maker's DLLs can't be had here): the
// export macro, the version calls every engine has, the free of returned strings, the
// percent-encoding the URL builders use and the string reads of JSON replies.
#pragma once

#include <cctype>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <string>

#include <nlohmann/json.hpp>

#define ENGINE_EXPORT extern "C" __attribute__((visibility("default")))

/// Defines <prefix>version (a static "0.1.0") and <prefix>abi_version (1).
#define ENGINE_VERSION(prefix)                                          \
    ENGINE_EXPORT const char* prefix##version() { return "0.1.0"; }     \
    ENGINE_EXPORT int prefix##abi_version() { return 1; }

/// Defines <prefix>free, which releases the strings the engine returns.
#define ENGINE_FREE(prefix) \
    ENGINE_EXPORT void prefix##free(void* ptr) { std::free(ptr); }

namespace engine {

/// A malloc'd UTF-8 copy of text, for the caller to release with the engine's free.
inline char* give(const std::string& text)
{
    char* copy = static_cast<char*>(std::malloc(text.size() + 1));
    if (copy != nullptr) std::memcpy(copy, text.c_str(), text.size() + 1);
    return copy;
}

/// The text, or "" for a null pointer.
inline std::string text(const char* value) { return value == nullptr ? std::string() : value; }

/// Percent-encodes every byte but the unreserved ones of RFC 3986.
inline std::string percent_encode(const std::string& value)
{
    std::string out;
    for (unsigned char c : value) {
        if (std::isalnum(c) || c == '-' || c == '.' || c == '_' || c == '~') {
            out += static_cast<char>(c);
        } else {
            char hex[4];
            std::snprintf(hex, sizeof hex, "%%%02X", c);
            out += hex;
        }
    }
    return out;
}

/// The base URL without its trailing slashes, so that a path can follow it.
inline std::string trim_base(const char* base)
{
    std::string out = text(base);
    while (!out.empty() && out.back() == '/') out.pop_back();
    return out;
}

/// The object's string under key, or "" when it is missing or not a string.
inline std::string string_or_empty(const nlohmann::json& object, const char* key)
{
    auto found = object.find(key);
    return found != object.end() && found->is_string() ? found->get<std::string>() : "";
}

}  // namespace engine
