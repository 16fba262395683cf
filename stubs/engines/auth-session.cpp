// Stand-in for the auth-session engine: the login request, the session policy read from a JWT's
// payload (its signature is the server's to check) and the session cookie.
#include "engine.hpp"

#include <nlohmann/json.hpp>

using nlohmann::json;

ENGINE_VERSION(smauth_)
ENGINE_FREE(smauth_)

namespace {

/// True for an email of the form a@b.c.
bool valid_email(const std::string& email)
{
    auto at = email.find('@');
    if (at == 0 || at == std::string::npos || email.find('@', at + 1) != std::string::npos) return false;
    if (email.find_first_of(" \t\r\n") != std::string::npos) return false;
    auto dot = email.rfind('.');
    return dot != std::string::npos && dot > at + 1 && dot + 1 < email.size();
}

/// Decodes base64url (no padding needed); false for a character outside its alphabet.
bool base64url_decode(const std::string& in, std::string& out)
{
    static const std::string alphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
    unsigned int buffer = 0;
    int bits = 0;
    out.clear();
    for (char c : in) {
        if (c == '=') break;
        auto value = alphabet.find(c);
        if (value == std::string::npos) return false;
        buffer = (buffer << 6) | static_cast<unsigned int>(value);
        bits += 6;
        if (bits >= 8) {
            bits -= 8;
            out += static_cast<char>((buffer >> bits) & 0xFF);
        }
    }
    return true;
}

}  // namespace

ENGINE_EXPORT char* smauth_build_login_request_json(const char* authBase, const char* email, const char* password)
{
    std::string address = engine::text(email), secret = engine::text(password);
    if (!valid_email(address) || secret.empty()) return nullptr;
    return engine::give(json{
        {"url", engine::trim_base(authBase) + "/api/auth/login"},
        {"body", json{{"email", address}, {"password", secret}}.dump()},
    }.dump());
}

/// The bases are taken for the caller's session; the policy reads only the token's payload.
ENGINE_EXPORT char* smauth_session_policy_json(const char* jwt, long long nowEpoch, const char*, const char*)
{
    std::string token = engine::text(jwt), payloadText;
    auto first = token.find('.');
    auto second = first == std::string::npos ? std::string::npos : token.find('.', first + 1);
    if (second == std::string::npos || token.find('.', second + 1) != std::string::npos) return nullptr;
    if (!base64url_decode(token.substr(first + 1, second - first - 1), payloadText)) return nullptr;
    json payload = json::parse(payloadText, nullptr, false);
    if (!payload.is_object()) return nullptr;
    std::string userId = engine::string_or_empty(payload, "sub");
    auto exp = payload.find("exp");
    bool live = exp != payload.end() && exp->is_number() && exp->get<double>() > static_cast<double>(nowEpoch);
    return engine::give(json{
        {"isSignedIn", live && !userId.empty()},
        {"email", engine::string_or_empty(payload, "email")},
        {"userId", userId},
    }.dump());
}

ENGINE_EXPORT char* smauth_build_cookie_value(const char* jwt)
{
    std::string token = engine::text(jwt);
    return token.empty() ? nullptr : engine::give("session=" + token);
}

ENGINE_EXPORT int smauth_selftest()
{
    // Payload {"sub":"u1","email":"a@b.c","exp":100}.
    const char* token = "x.eyJzdWIiOiJ1MSIsImVtYWlsIjoiYUBiLmMiLCJleHAiOjEwMH0.y";
    char* live = smauth_session_policy_json(token, 99, "", "");
    char* expired = smauth_session_policy_json(token, 100, "", "");
    char* request = smauth_build_login_request_json("https://auth/", "a@b.c", "pw");
    bool ok = live != nullptr && expired != nullptr && request != nullptr &&
        json::parse(live) == json{{"isSignedIn", true}, {"email", "a@b.c"}, {"userId", "u1"}} &&
        !json::parse(expired)["isSignedIn"].get<bool>() &&
        json::parse(request) == json{{"url", "https://auth/api/auth/login"},
            {"body", R"({"email":"a@b.c","password":"pw"})"}} &&
        smauth_build_login_request_json("", "a@b", "pw") == nullptr &&
        smauth_session_policy_json("a.b", 0, "", "") == nullptr;
    smauth_free(live);
    smauth_free(expired);
    smauth_free(request);
    return ok ? 0 : 1;
}
