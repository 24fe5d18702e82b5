return function (element) { return element.value || ""; };
