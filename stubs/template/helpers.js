// Helpers of the sample template's modules
module.exports = {
    title: function(s) {
        return String(s).replace(/_/g, ' ').replace(/\b\w/g, function(c) { return c.toUpperCase(); });
    }
};
