/*
 * iphlpapi.c - stand-in for the five iphlpapi.dll ICMP calls the program
 * uses (IcmpCreateFile, Icmp6CreateFile, IcmpCloseHandle, IcmpSendEcho2,
 * Icmp6SendEcho2), for running it on Linux under Mono.
 *
 * Works through raw ICMP / ICMPv6 sockets, so the process needs root
 * (or CAP_NET_RAW). Calls are synchronous; event/APC arguments are ignored.
 * Reply buffers use the x64 Windows layouts. On a 0 return errno holds the
 * IP_STATUS (read it with Marshal.GetLastWin32Error, SetLastError=true).
 *
 * Build: gcc -shared -fPIC -O2 -o libiphlpapi.so stubs/iphlpapi.c
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <netinet/icmp6.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include <linux/icmp.h>

#define EXPORT __attribute__((visibility("default")))

/* Windows IP_STATUS values */
#define IP_SUCCESS                 0
#define IP_DEST_NET_UNREACHABLE    11002
#define IP_DEST_HOST_UNREACHABLE   11003
#define IP_DEST_PROT_UNREACHABLE   11004
#define IP_DEST_PORT_UNREACHABLE   11005
#define IP_REQ_TIMED_OUT           11010
#define IP_TTL_EXPIRED_TRANSIT     11013
#define IP_GENERAL_FAILURE         11050

#define HANDLE_MAGIC 0x49434d50u /* "ICMP" */
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define REPLY4_SIZE 40
#define REPLY6_SIZE 36
#define RECV_BUF 65600
#define DEFAULT_TTL 128

struct icmp_handle {
    uint32_t magic;
    int family;
};

/* id (high 16 bits) + sequence (low 16 bits), unique per call */
static uint32_t g_counter;

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

__attribute__((constructor)) static void seed_counter(void)
{
    uint32_t s = ((uint32_t)getpid() << 16) ^ (uint32_t)(now_ns() / 1000);
    __atomic_store_n(&g_counter, s, __ATOMIC_RELAXED);
}

static uint32_t next_tag(void)
{
    return __atomic_fetch_add(&g_counter, 1, __ATOMIC_RELAXED);
}

static uint16_t inet_cksum(const uint8_t *p, size_t len)
{
    uint32_t sum = 0;
    while (len > 1) {
        sum += (uint32_t)p[0] << 8 | p[1];
        p += 2;
        len -= 2;
    }
    if (len)
        sum += (uint32_t)p[0] << 8;
    while (sum >> 16)
        sum = (sum & 0xffff) + (sum >> 16);
    return htons((uint16_t)~sum);
}

static void put16(uint8_t *p, uint16_t v) { memcpy(p, &v, 2); }
static void put32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }
static void putptr(uint8_t *p, void *v) { memcpy(p, &v, sizeof v); }

static uint16_t get_be16(const uint8_t *p) { return (uint16_t)(p[0] << 8 | p[1]); }

static void *create_handle(int family)
{
    struct icmp_handle *h = malloc(sizeof *h);
    if (!h)
        return INVALID_HANDLE;
    h->magic = HANDLE_MAGIC;
    h->family = family;
    return h;
}

EXPORT void *IcmpCreateFile(void) { return create_handle(AF_INET); }
EXPORT void *Icmp6CreateFile(void) { return create_handle(AF_INET6); }

EXPORT int IcmpCloseHandle(void *handle)
{
    struct icmp_handle *h = handle;
    if (!h || handle == INVALID_HANDLE || h->magic != HANDLE_MAGIC) {
        errno = EINVAL;
        return 0;
    }
    h->magic = 0;
    free(h);
    return 1;
}

static int handle_ok(void *handle, int family)
{
    struct icmp_handle *h = handle;
    return h && handle != INVALID_HANDLE && h->magic == HANDLE_MAGIC &&
           h->family == family;
}

/* Ttl from IP_OPTION_INFORMATION (x64: Ttl at offset 0). */
static int read_ttl(const void *opts)
{
    const uint8_t *o = opts;
    return o && o[0] > 0 ? o[0] : DEFAULT_TTL;
}

/* Wait for a readable socket until deadline; returns >0 ready, 0 timeout, <0 error. */
static int wait_readable(int fd, int64_t deadline)
{
    for (;;) {
        int64_t left = deadline - now_ns();
        if (left <= 0)
            return 0;
        int64_t ms = (left + 999999) / 1000000;
        if (ms > INT_MAX)
            ms = INT_MAX;
        struct pollfd pfd = { .fd = fd, .events = POLLIN };
        int r = poll(&pfd, 1, (int)ms);
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0)
            return -1;
        if (r > 0)
            return 1;
    }
}

/* Next datagram before deadline: its length, or -1 (status set to a timeout when it ran out). */
static ssize_t recv_before(int fd, int64_t deadline, uint8_t *buf, void *from,
                           socklen_t fromlen, int64_t *got, uint32_t *status)
{
    for (;;) {
        int w = wait_readable(fd, deadline);
        if (w == 0)
            *status = IP_REQ_TIMED_OUT;
        if (w <= 0)
            return -1;
        socklen_t fl = fromlen;
        ssize_t n = recvfrom(fd, buf, RECV_BUF, MSG_DONTWAIT, from, &fl);
        *got = now_ns();
        if (n >= 0)
            return n;
        if (errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR)
            return -1;
    }
}

static uint32_t rtt_ms(int64_t sent, int64_t got)
{
    int64_t d = got - sent;
    if (d < 0)
        d = 0;
    return (uint32_t)((d + 500000) / 1000000);
}

static uint32_t map_unreach4(int code)
{
    switch (code) {
    case 0: return IP_DEST_NET_UNREACHABLE;
    case 1: return IP_DEST_HOST_UNREACHABLE;
    case 2: return IP_DEST_PROT_UNREACHABLE;
    case 3: return IP_DEST_PORT_UNREACHABLE;
    default: return IP_DEST_HOST_UNREACHABLE;
    }
}

static uint32_t map_unreach6(int code)
{
    switch (code) {
    case 0: return IP_DEST_NET_UNREACHABLE;
    case 3: return IP_DEST_HOST_UNREACHABLE;
    case 4: return IP_DEST_PORT_UNREACHABLE;
    default: return IP_DEST_HOST_UNREACHABLE;
    }
}

/* Fill a v4 reply with only a status (timeout/failure). */
static void fail4(uint8_t *rb, uint32_t size, uint32_t status)
{
    if (rb && size >= REPLY4_SIZE) {
        memset(rb, 0, REPLY4_SIZE);
        put32(rb + 4, status);
    }
}

static void fail6(uint8_t *rb, uint32_t size, uint32_t status)
{
    if (rb && size >= REPLY6_SIZE) {
        memset(rb, 0, REPLY6_SIZE);
        put32(rb + 28, status);
    }
}

EXPORT uint32_t IcmpSendEcho2(void *handle, void *event, void *apcRoutine,
                              void *apcContext, uint32_t destAddr,
                              void *requestData, uint16_t requestSize,
                              void *requestOptions, void *replyBuffer,
                              uint32_t replySize, uint32_t timeoutMs)
{
    (void)event; (void)apcRoutine; (void)apcContext;
    uint8_t *rb = replyBuffer;
    uint32_t status = IP_GENERAL_FAILURE;
    int fd = -1;
    uint8_t *pkt = NULL, *buf = NULL;

    if (!rb || replySize < REPLY4_SIZE || !handle_ok(handle, AF_INET) ||
        (requestSize && !requestData))
        goto fail;

    int ttl = read_ttl(requestOptions);

    fd = socket(AF_INET, SOCK_RAW | SOCK_CLOEXEC, IPPROTO_ICMP);
    if (fd < 0)
        goto fail;
    if (setsockopt(fd, IPPROTO_IP, IP_TTL, &ttl, sizeof ttl) < 0)
        goto fail;
    /* only echo reply, unreachable and time exceeded */
    struct icmp_filter filt = {
        .data = ~((1u << ICMP_ECHOREPLY) | (1u << ICMP_DEST_UNREACH) |
                  (1u << ICMP_TIME_EXCEEDED))
    };
    setsockopt(fd, SOL_RAW, ICMP_FILTER, &filt, sizeof filt);

    uint32_t tag = next_tag();
    uint16_t id = (uint16_t)(tag >> 16), seq = (uint16_t)tag;

    size_t plen = 8 + (size_t)requestSize;
    pkt = calloc(1, plen);
    buf = malloc(RECV_BUF);
    if (!pkt || !buf)
        goto fail;
    pkt[0] = 8; /* echo request */
    pkt[1] = 0;
    put16(pkt + 4, htons(id));
    put16(pkt + 6, htons(seq));
    if (requestSize)
        memcpy(pkt + 8, requestData, requestSize);
    put16(pkt + 2, inet_cksum(pkt, plen));

    struct sockaddr_in dst;
    memset(&dst, 0, sizeof dst);
    dst.sin_family = AF_INET;
    memcpy(&dst.sin_addr, &destAddr, 4);

    int64_t sent = now_ns();
    int64_t deadline = sent + (int64_t)timeoutMs * 1000000LL;
    if (sendto(fd, pkt, plen, 0, (struct sockaddr *)&dst, sizeof dst) < 0)
        goto fail;

    for (;;) {
        struct sockaddr_in from;
        int64_t got;
        ssize_t n = recv_before(fd, deadline, buf, &from, sizeof from, &got, &status);
        if (n < 0)
            goto fail;
        if (n < 20)
            continue;
        size_t ihl = (size_t)(buf[0] & 0x0f) * 4;
        if (ihl < 20 || (size_t)n < ihl + 8)
            continue;
        const uint8_t *ic = buf + ihl;
        size_t iclen = (size_t)n - ihl;
        uint32_t st;
        size_t dlen = 0;

        if (ic[0] == ICMP_ECHOREPLY) {
            if (get_be16(ic + 4) != id || get_be16(ic + 6) != seq)
                continue;
            if (from.sin_addr.s_addr != destAddr)
                continue;
            st = IP_SUCCESS;
            dlen = iclen - 8;
        } else if (ic[0] == ICMP_TIME_EXCEEDED || ic[0] == ICMP_DEST_UNREACH) {
            /* quoted original: IP header, then our echo header */
            const uint8_t *q = ic + 8;
            size_t qlen = iclen - 8;
            if (qlen < 20)
                continue;
            size_t qihl = (size_t)(q[0] & 0x0f) * 4;
            if (qihl < 20 || qlen < qihl + 8 || q[9] != IPPROTO_ICMP)
                continue;
            if (memcmp(q + 16, &destAddr, 4) != 0)
                continue;
            const uint8_t *qe = q + qihl;
            if (qe[0] != 8 || get_be16(qe + 4) != id || get_be16(qe + 6) != seq)
                continue;
            st = ic[0] == ICMP_TIME_EXCEEDED ? IP_TTL_EXPIRED_TRANSIT
                                             : map_unreach4(ic[1]);
        } else {
            continue;
        }

        memset(rb, 0, REPLY4_SIZE);
        memcpy(rb, &from.sin_addr.s_addr, 4);
        put32(rb + 4, st);
        put32(rb + 8, rtt_ms(sent, got));
        size_t room = replySize - REPLY4_SIZE;
        if (dlen > room)
            dlen = room;
        if (dlen > 0) {
            memcpy(rb + REPLY4_SIZE, ic + 8, dlen);
            put16(rb + 12, (uint16_t)dlen);
            putptr(rb + 16, rb + REPLY4_SIZE);
        }
        rb[24] = buf[8];                          /* TTL */
        free(pkt);
        free(buf);
        close(fd);
        errno = 0;
        return 1;
    }

fail:
    free(pkt);
    free(buf);
    if (fd >= 0)
        close(fd);
    fail4(rb, replySize, status);
    errno = (int)status;
    return 0;
}

EXPORT uint32_t Icmp6SendEcho2(void *handle, void *event, void *apcRoutine,
                               void *apcContext, void *sourceAddress,
                               void *destAddress, void *requestData,
                               uint16_t requestSize, void *requestOptions,
                               void *replyBuffer, uint32_t replySize,
                               uint32_t timeoutMs)
{
    (void)event; (void)apcRoutine; (void)apcContext; (void)sourceAddress;
    uint8_t *rb = replyBuffer;
    uint32_t status = IP_GENERAL_FAILURE;
    int fd = -1;
    uint8_t *pkt = NULL, *buf = NULL;

    if (!rb || replySize < REPLY6_SIZE || !handle_ok(handle, AF_INET6) ||
        !destAddress || (requestSize && !requestData))
        goto fail;

    /* Windows sockaddr_in6: address at offset 8, scope id at 24 */
    struct sockaddr_in6 dst;
    memset(&dst, 0, sizeof dst);
    dst.sin6_family = AF_INET6;
    memcpy(&dst.sin6_addr, (uint8_t *)destAddress + 8, 16);
    memcpy(&dst.sin6_scope_id, (uint8_t *)destAddress + 24, 4);

    int hops = read_ttl(requestOptions);

    fd = socket(AF_INET6, SOCK_RAW | SOCK_CLOEXEC, IPPROTO_ICMPV6);
    if (fd < 0)
        goto fail;
    if (setsockopt(fd, IPPROTO_IPV6, IPV6_UNICAST_HOPS, &hops, sizeof hops) < 0)
        goto fail;
    struct icmp6_filter filt;
    ICMP6_FILTER_SETBLOCKALL(&filt);
    ICMP6_FILTER_SETPASS(ICMP6_ECHO_REPLY, &filt);
    ICMP6_FILTER_SETPASS(ICMP6_DST_UNREACH, &filt);
    ICMP6_FILTER_SETPASS(ICMP6_TIME_EXCEEDED, &filt);
    setsockopt(fd, IPPROTO_ICMPV6, ICMP6_FILTER, &filt, sizeof filt);

    uint32_t tag = next_tag();
    uint16_t id = (uint16_t)(tag >> 16), seq = (uint16_t)tag;

    size_t plen = 8 + (size_t)requestSize;
    pkt = calloc(1, plen);
    buf = malloc(RECV_BUF);
    if (!pkt || !buf)
        goto fail;
    pkt[0] = ICMP6_ECHO_REQUEST; /* checksum is filled by the kernel */
    put16(pkt + 4, htons(id));
    put16(pkt + 6, htons(seq));
    if (requestSize)
        memcpy(pkt + 8, requestData, requestSize);

    int64_t sent = now_ns();
    int64_t deadline = sent + (int64_t)timeoutMs * 1000000LL;
    if (sendto(fd, pkt, plen, 0, (struct sockaddr *)&dst, sizeof dst) < 0)
        goto fail;

    for (;;) {
        struct sockaddr_in6 from;
        int64_t got;
        ssize_t n = recv_before(fd, deadline, buf, &from, sizeof from, &got, &status);
        if (n < 0)
            goto fail;
        if (n < 8)
            continue;
        uint32_t st;
        size_t dlen = 0;

        if (buf[0] == ICMP6_ECHO_REPLY) {
            if (get_be16(buf + 4) != id || get_be16(buf + 6) != seq)
                continue;
            if (memcmp(&from.sin6_addr, &dst.sin6_addr, 16) != 0)
                continue;
            st = IP_SUCCESS;
            dlen = (size_t)n - 8;
        } else if (buf[0] == ICMP6_TIME_EXCEEDED || buf[0] == ICMP6_DST_UNREACH) {
            /* quoted original: 40-byte IPv6 header, then our echo header */
            if (n < 8 + 40 + 8)
                continue;
            const uint8_t *q = buf + 8;
            if (q[6] != IPPROTO_ICMPV6 || memcmp(q + 24, &dst.sin6_addr, 16) != 0)
                continue;
            const uint8_t *qe = q + 40;
            if (qe[0] != ICMP6_ECHO_REQUEST || get_be16(qe + 4) != id ||
                get_be16(qe + 6) != seq)
                continue;
            st = buf[0] == ICMP6_TIME_EXCEEDED ? IP_TTL_EXPIRED_TRANSIT
                                               : map_unreach6(buf[1]);
        } else {
            continue;
        }

        memset(rb, 0, REPLY6_SIZE);
        memcpy(rb + 6, &from.sin6_addr, 16);
        put32(rb + 22, from.sin6_scope_id);
        put32(rb + 28, st);
        put32(rb + 32, rtt_ms(sent, got));
        size_t room = replySize - REPLY6_SIZE;
        if (dlen > room)
            dlen = room;
        if (dlen > 0)
            memcpy(rb + REPLY6_SIZE, buf + 8, dlen);
        free(pkt);
        free(buf);
        close(fd);
        errno = 0;
        return 1;
    }

fail:
    free(pkt);
    free(buf);
    if (fd >= 0)
        close(fd);
    fail6(rb, replySize, status);
    errno = (int)status;
    return 0;
}
