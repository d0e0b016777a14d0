/*
 * prisario_crypto: the cipher of PrisaRio's encrypted dictionary store (caller: src/DictCrypto.cs).
 *
 * Sealed format:  "CGE1" | nonce (12 random bytes) | AES-256-GCM ciphertext | tag (16 bytes)
 *                 so the output is exactly inLen + 32 bytes.
 * Key:            SHA-256( "PrisaRio/dict-key/v1" || token bytes ); the token is the account's
 *                 sign-in token, so a file sealed for one account does not open for another.
 * Calls (cdecl):  int prisario_encrypt(in, inLen, token, tokenLen, out, outCap, outLen)
 *                 int prisario_decrypt(in, inLen, token, tokenLen, out, outCap, outLen)
 * Return codes:    0 success (*outLen = bytes written)
 *                 -1 bad argument (null pointer, empty token)
 *                 -2 output buffer too small
 *                 -3 input too short or header is not "CGE1" (decrypt)
 *                 -4 authentication failed (other account's token, or tampered data)
 *                 -5 libcrypto failure
 * Build: gcc -O2 -shared -fPIC -o prisario_crypto.dll prisario_crypto.c -lcrypto
 */
#include <stdint.h>
#include <stddef.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/crypto.h>

#define MAGIC "CGE1"
#define MAGIC_LEN 4
#define NONCE_LEN 12
#define TAG_LEN 16
#define OVERHEAD (MAGIC_LEN + NONCE_LEN + TAG_LEN)

static const char KEY_LABEL[] = "PrisaRio/dict-key/v1";

static int derive_key(const uint8_t *token, size_t tokenLen, uint8_t key[32])
{
    int ok = 0;
    unsigned int n = 0;
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    if (md && EVP_DigestInit_ex(md, EVP_sha256(), NULL) == 1
        && EVP_DigestUpdate(md, KEY_LABEL, sizeof(KEY_LABEL) - 1) == 1
        && EVP_DigestUpdate(md, token, tokenLen) == 1
        && EVP_DigestFinal_ex(md, key, &n) == 1 && n == 32)
        ok = 1;
    EVP_MD_CTX_free(md);
    return ok;
}

/* Shared argument checks; an empty input may come as a null pointer. */
static int check_args(const uint8_t *in, size_t inLen, const uint8_t *token, size_t tokenLen,
                      const uint8_t *out, size_t *outLen)
{
    if (outLen) *outLen = 0;
    if ((!in && inLen) || !token || tokenLen == 0 || !out || !outLen) return -1;
    return 0;
}

int prisario_encrypt(const uint8_t *in, size_t inLen, const uint8_t *token, size_t tokenLen,
                     uint8_t *out, size_t outCap, size_t *outLen)
{
    uint8_t key[32];
    int rc = check_args(in, inLen, token, tokenLen, out, outLen), n = 0;
    if (rc) return rc;
    if (inLen > (size_t)INT32_MAX - OVERHEAD) return -1;
    if (outCap < inLen + OVERHEAD) return -2;
    if (!derive_key(token, tokenLen, key)) return -5;

    memcpy(out, MAGIC, MAGIC_LEN);
    uint8_t *nonce = out + MAGIC_LEN, *ct = nonce + NONCE_LEN, *tag = ct + inLen;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    rc = -5;
    if (c && RAND_bytes(nonce, NONCE_LEN) == 1
        && EVP_EncryptInit_ex(c, EVP_aes_256_gcm(), NULL, key, nonce) == 1
        && (inLen == 0 || EVP_EncryptUpdate(c, ct, &n, in, (int)inLen) == 1)
        && EVP_EncryptFinal_ex(c, ct + n, &n) == 1
        && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, TAG_LEN, tag) == 1)
    {
        *outLen = inLen + OVERHEAD;
        rc = 0;
    }
    EVP_CIPHER_CTX_free(c);
    OPENSSL_cleanse(key, sizeof key);
    return rc;
}

int prisario_decrypt(const uint8_t *in, size_t inLen, const uint8_t *token, size_t tokenLen,
                     uint8_t *out, size_t outCap, size_t *outLen)
{
    uint8_t key[32];
    int rc = check_args(in, inLen, token, tokenLen, out, outLen), n = 0;
    if (rc) return rc;
    if (inLen < OVERHEAD || memcmp(in, MAGIC, MAGIC_LEN) != 0) return -3;
    size_t plainLen = inLen - OVERHEAD;
    if (plainLen > (size_t)INT32_MAX) return -1;
    if (outCap < plainLen) return -2;
    if (!derive_key(token, tokenLen, key)) return -5;

    const uint8_t *nonce = in + MAGIC_LEN, *ct = nonce + NONCE_LEN, *tag = ct + plainLen;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    rc = -5;
    if (c && EVP_DecryptInit_ex(c, EVP_aes_256_gcm(), NULL, key, nonce) == 1
        && (plainLen == 0 || EVP_DecryptUpdate(c, out, &n, ct, (int)plainLen) == 1)
        && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, TAG_LEN, (void *)tag) == 1)
    {
        if (EVP_DecryptFinal_ex(c, out + n, &n) == 1) { *outLen = plainLen; rc = 0; }
        else { OPENSSL_cleanse(out, plainLen); rc = -4; } /* tag mismatch: wrong key or tampered */
    }
    EVP_CIPHER_CTX_free(c);
    OPENSSL_cleanse(key, sizeof key);
    return rc;
}
